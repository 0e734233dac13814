/*
 * Draws one receptor as a square on a WPF grid canvas, tracking the receptor's position, name,
 * selection state and current value. Assigning Receptor subscribes to the receptor's and its
 * fixture's events, unsubscribes from the previous receptor, and redraws everything.
 * GridSimulationControl must be set before Receptor, because the position update goes through it.
 * setWidth lays out the square and shows the value area only from 40 pixels up, while
 * refreshValues takes a refresh index and redraws the value only when the index and a change test
 * allow it. Colour-box brushes are frozen and cached in a static dictionary that all instances
 * share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using LE.Model;
using LE.Model.Color;

using LE2.Model.Fixtures;
using LE2.Model.Grid;

using Attribute = LE.Model.Fixtures.Attribute;
using ColorConverter = LE.Model.Color.ColorConverter;

namespace LE2.View.Grid
{
    public partial class GridReceptorControl : Canvas
    {
        #region private vars
        IntPoint m_position;
        GridSimulationControl m_gridControl;
        Receptor m_receptor;
        OutputRangeEvaluator m_outputRangeEvaluator;

        /// <summary>
        /// Keyed by attribute colour, each list holds two frozen brushes: index 0 is fully opaque
        /// for the active state and index 1 has alpha 100 for the inactive state.
        /// </summary>
        static Dictionary<System.Windows.Media.Color, List<SolidColorBrush>> m_colorBoxBrushes = new Dictionary<Color, List<SolidColorBrush>>();

        private bool m_isActive = true;
        private bool m_isValueVisible = true;

        /// <summary>
        /// Sentinel kept far from the current value so that the 0.1 change test in updateValue does
        /// not match and the next draw is not skipped.
        /// </summary>
        double m_lastReceptorValue = 999999.0;

        private string m_valueBoxFormat = "";
        #endregion

        #region Constructor
        public GridReceptorControl()
        {
            InitializeComponent();
            this.SnapsToDevicePixels = true;
            selectionBorder.Visibility = Visibility.Collapsed;
            // m_isActive starts true, so setting false here passes the equality guard and applies
            // the inactive styles and a null cursor.
            Active = false;
        }

        #endregion

        #region Public variables

        public GridSimulationControl GridSimulationControl
        {
            get { return m_gridControl; }
            set { m_gridControl = value; }
        }
        public Receptor Receptor
        {
            get
            {
                return m_receptor;
            }

            set
            {
                // Detaching from the old receptor and its fixture stops their events from updating
                // this control after it has been given another receptor.
                if (m_receptor != null)
                {
                    m_receptor.Selected -= receptor_Selected;
                    m_receptor.IsAbsoluteChanged -= M_receptor_IsAbsoluteChanged;
                    m_receptor.Attribute.Fixture.IdChange -= Fixture_IdChange;
                    m_receptor.Attribute.Fixture.GroupChange -= Fixture_GroupChange;
                    m_outputRangeEvaluator = null;
                    closeToolTip();
                }

                m_receptor = value;
                if (m_receptor != null)
                {
                    colorBox.Fill = getColorBoxBrush(m_receptor.Attribute.Color, m_isActive);

                    m_receptor.Selected += receptor_Selected;
                    m_receptor.IsAbsoluteChanged += M_receptor_IsAbsoluteChanged;
                    m_receptor.Attribute.Fixture.IdChange += Fixture_IdChange;
                    m_receptor.Attribute.Fixture.GroupChange += Fixture_GroupChange;
                    m_outputRangeEvaluator = m_receptor.Attribute.OutputRangeEvaluator;

                    // Any unit containing "deg" becomes a degree sign, so 45 with unit "deg" shows
                    // as "45.0°", and 12.34 with "%" shows as "12.3%" (in a culture that uses a
                    // dot).
                    string unit = m_receptor.Attribute.LogicalUnit;
                    if (unit.IndexOf("deg") != -1)
                    {
                        unit = "°";
                    }
                    // Resets the sentinel so the new receptor's first value is drawn even if it is
                    // close to the old one.
                    m_lastReceptorValue = 999999.0;
                    m_valueBoxFormat = "{0:0.0}" + unit;

                    updateName();
                    updatePosition();
                    updateSelected();

                    // When values are hidden, the value controls are set up later, once
                    // IsValueVisible becomes true.
                    if (m_isValueVisible)
                    {
                        updateValueControls();
                    }
                }
            }
        }

        private void M_receptor_IsAbsoluteChanged(object sender, bool e)
        {
            if (m_isValueVisible)
            {
                updateValueControls();
            }
        }

        public bool Active
        {
            get { return m_isActive; }
            set
            {
                // Returning on an unchanged value avoids looking up styles and brushes again.
                if (m_isActive == value)
                    return;

                m_isActive = value;
                if (m_isActive)
                {
                    Cursor = Cursors.Hand;
                }
                else
                {
                    Cursor = null;
                }
                animateActive(m_isActive);
            }
        }

        public bool IsValueVisible
        {
            get { return m_isValueVisible; }
            set
            {
                // Ignored while no receptor is set, so setWidth cannot change the flag before a
                // receptor exists.
                if (m_receptor == null || m_isValueVisible == value)
                    return;

                m_isValueVisible = value;
                updateValueControls();

            }
        }
        #endregion

        #region Public methods


        /// <summary>
        /// Keeps the control square. At 40 pixels or more, the container takes the lower half for
        /// the value, so 60 gives a 60x30 container offset 30 down. Below 40, the container fills
        /// the square.
        /// </summary>
        public void setWidth(double width)
        {
            if (width == Width)
                return;

            Width = width;
            Height = width;
            selectionBorder.Width = width;
            selectionBorder.Height = width;
            if (width >= 40)
            {
                IsValueVisible = true;
                container.Width = width;
                container.Height = width / 2;
                container.Margin = new Thickness(0, width / 2, 0, 0);
            }
            else
            {
                IsValueVisible = false;
                container.Width = width;
                container.Height = width;
                container.Margin = new Thickness(0);
            }
            // The background is inset 4 pixels from the container in both directions.
            background.Width = container.Width - 4;
            background.Height = container.Height - 4;
            // Above 25 pixels, the id text and a fixed 7x7 colour box are shown. Otherwise the
            // colour box fills the square less a 2-pixel margin on each side, so width 20 gives a
            // 16x16 box.
            if (width > 25)
            {
                id.Visibility = Visibility.Visible;
                background.Visibility = Visibility.Visible;
                colorBox.Width = 7;
                colorBox.Height = 7;
                colorBox.Margin = new Thickness(4, 1, 0, 0);
            }
            else
            {
                id.Visibility = Visibility.Collapsed;
                background.Visibility = Visibility.Collapsed;
                colorBox.Margin = new Thickness(2);
                colorBox.Width = width - 4;
                colorBox.Height = width - 4;

            }

        }

        #endregion


        #region private methods
        /// <summary>
        /// Resource keys are built from a base name plus "Active" or "Desactive". The shadow brush
        /// gets a suffix only when inactive. FindResource throws if a key is not found.
        /// </summary>
        private void animateActive(bool isActive)
        {
            string stylePercentKey = "GridReceptorPercentText";
            string styleKey = "GridReceptorIdText";
            string backgroundKey = "GridItemShadowBrush";
            if (isActive)
            {
                stylePercentKey += "Active";
                styleKey += "Active";
            }
            else
            {
                stylePercentKey += "Desactive";
                styleKey += "Desactive";
                backgroundKey += "Desactive";
            }

            valuePercentBox.Style = this.FindResource(stylePercentKey) as Style;
            id.Style = this.FindResource(styleKey) as Style;
            background.Background = this.FindResource(backgroundKey) as Brush;
            if (m_receptor != null)
            {
                colorBox.Fill = getColorBoxBrush(m_receptor.Attribute.Color, isActive);
            }

        }


        /// <summary>
        /// Resets the sentinel and calls updateValue with index 0 so the refresh gate passes and
        /// the value is redrawn at once.
        /// </summary>
        private void updateValueControls()
        {
            if (m_isValueVisible)
            {
                m_lastReceptorValue = 999999.0;
                updateValue(0);
                // Output ranges take precedence: an absolute receptor with ranges shows both
                // swatch and text, an absolute hue shows only the swatch, and anything else shows
                // only the text.
                if (m_outputRangeEvaluator != null && m_receptor.IsAbsolute)
                {
                    valueColorBox.Visibility = Visibility.Visible;
                    valuePercentBox.Visibility = Visibility.Visible;
                }
				else if (m_receptor.Attribute.Type == Attribute.EAttributeType.hue && m_receptor.IsAbsolute)
				{
					valueColorBox.Visibility = Visibility.Visible;
					valuePercentBox.Visibility = Visibility.Collapsed;
				}
				else
                {
                    valueColorBox.Visibility = Visibility.Collapsed;
                    valuePercentBox.Visibility = Visibility.Visible;
                }
                valuePanel.Visibility = Visibility.Visible;
            }
            else
            {
                valuePanel.Visibility = Visibility.Collapsed;
            }
        }

        void updateSelected()
        {
            selectionBorder.Visibility = m_receptor.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        void receptor_Selected(Receptor receptor)
        {
            updateSelected();
        }

        void Fixture_IdChange(LE.Model.Fixtures.Fixture fixture)
        {
            updateName();
        }

        void Fixture_GroupChange(LE.Model.Fixtures.Fixture fixture)
        {
            // The group change may be raised off the UI thread, so the handler re-posts itself
            // through the dispatcher before touching controls.
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.BeginInvoke((Action)(() => { Fixture_GroupChange(fixture); }));
            }
            else
            {
                updateName();
            }
        }

        void updateName()
        {
            if (m_receptor == null)
                return;

            // The tooltip exists only after the first hover, so it is refreshed here only if it
            // has been created.
            if (ToolTip != null)
            {
                (ToolTip as GridReceptorTooltipControl).setReceptor(m_receptor);
            }

            id.Text = m_receptor.Attribute.Name;


            // Names of up to three characters get font size 11, and longer names get 9.
            id.FontSize = m_receptor.Attribute.Name.Length <= 3 ? 11 : 9;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // The tooltip is created lazily on first hover and then filled through updateName.
            if (ToolTip == null)
            {
                ToolTip = new GridReceptorTooltipControl();
                updateName();
            }
            base.OnMouseEnter(e);
        }

        public void refreshValues(int quarterRefreshIndex)
        {
            // Compares against the cached copy so the grid control repositions the square only
            // when the model position has moved.
            if (m_position != Receptor.Position)
                updatePosition();

            if (m_isValueVisible)
            {
                updateValue(quarterRefreshIndex);
            }
        }

        private void updatePosition()
        {
            m_position.X = Receptor.Position.X;
            m_position.Y = Receptor.Position.Y;
            m_gridControl.setSquarePositionFromModelPosition(this, Receptor.Position.X, Receptor.Position.Y);
        }

        /// <summary>
        /// Refresh gate: a non-hue attribute redraws only on index 0, an inactive hue on 0 and 2 (2
        /// is mapped to 0), and an active hue on every index. For example, index 1 is skipped for
        /// everything except an active hue.
        /// </summary>
        private void updateValue(int quarterRefreshIndex)
        {
            if (m_receptor.Attribute.Type == Attribute.EAttributeType.hue && quarterRefreshIndex == 2)
                quarterRefreshIndex = 0;

            if (m_isActive == false || m_receptor.Attribute.Type != Attribute.EAttributeType.hue)
            {
                if (quarterRefreshIndex > 0)
                    return;
            }

            // Changes under 0.1 are skipped, except when there is no value (double.MinValue) or
            // output ranges are in use, since ranges are re-evaluated on every pass that gets
            // through.
            if (Math.Abs(m_receptor.Value - m_lastReceptorValue) < 0.1 && m_receptor.Value != double.MinValue && m_outputRangeEvaluator == null)
                return;



            if (m_receptor.Attribute.Type == Attribute.EAttributeType.hue && m_receptor.IsAbsolute)
            {
                if (m_receptor.Value != double.MinValue)
                {
                    RGB rgb = new RGB();
                    // The value goes through Constants.scaleFromPercentRange with bounds 0 and 360
                    // and is used as the hue, at full saturation and half lightness, which gives
                    // the pure colour of that hue.
                    ColorConverter.HSL2RGB(new HSL((float) Constants.scaleFromPercentRange(m_receptor.Value, 0, 360), 1, 0.5f), rgb);
                    valueColorBrush.Color = Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue);
                    if (valueColorBox.Visibility != Visibility.Visible)
                    {
                        valueColorBox.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    if (valueColorBox.Visibility == Visibility.Visible)
                    {
                        // Hidden rather than Collapsed keeps the swatch's layout space, so the
                        // text does not shift.
                        valueColorBox.Visibility = Visibility.Hidden;
                    }
                }
            }
            else if (m_outputRangeEvaluator != null)
            {
                if (m_receptor.Value != double.MinValue)
                {
                    // A matching range supplies the swatch colour, with Transparent hiding the
                    // swatch, and the label. Without a match, the formatted logical value is shown
                    // instead.
                    OutputRange outputRange = m_outputRangeEvaluator.findBestRangeForValue(m_receptor.Value);
                    if (outputRange != null)
                    {
                        if (outputRange.Color != Colors.Transparent)
                        {
                            valueColorBrush.Color = outputRange.Color;
                            if (valueColorBox.Visibility != Visibility.Visible)
                            {
                                valueColorBox.Visibility = Visibility.Visible;
                            }

                        }
                        else
                        {
                            if (valueColorBox.Visibility == Visibility.Visible)
                            {
                                valueColorBox.Visibility = Visibility.Hidden;
                            }
                        }

                        if (outputRange.ShortName != "")
                        {
                            valuePercentBox.Text = outputRange.ShortName;
                        }
                        else if (outputRange.Name != "")
                        {
                            // Names longer than five characters are cut to five, so "Strobe" shows
                            // as "Strob".
                            valuePercentBox.Text = outputRange.Name.Length < 6 ? outputRange.Name : outputRange.Name.Substring(0, 5);
                        }
                        else
                        {
                            valuePercentBox.Text = "";
                        }
                    }
                    else
                    {
                        valuePercentBox.Text = String.Format(m_valueBoxFormat, m_receptor.LogicalValue);
                    }
                }
                else
                {
                    if (valueColorBox.Visibility == Visibility.Visible)
                    {
                        valueColorBox.Visibility = Visibility.Hidden;
                    }

                    valuePercentBox.Text = "";
                }
            }
            else if (m_receptor.Value != double.MinValue)
            {
                valuePercentBox.Text = String.Format(m_valueBoxFormat, m_receptor.LogicalValue);
            }
            else
            {
                valuePercentBox.Text = "";
            }
            // Stored for the change test on the next pass.
            m_lastReceptorValue = m_receptor.Value;
        }

        private void closeToolTip()
        {
            if (ToolTip != null)
            {
                // Walks up the visual parents from the tooltip content to the enclosing ToolTip
                // and closes it. If no ToolTip ancestor is found, nothing is closed.
                DependencyObject parent = ToolTip as GridReceptorTooltipControl;
                do
                {
                    parent = VisualTreeHelper.GetParent(parent);
                } while (parent != null && parent is ToolTip == false);
                if (parent != null && parent is ToolTip)
                {
                    (parent as ToolTip).IsOpen = false;
                }

            }
        }

        public static SolidColorBrush getColorBoxBrush(Color color, bool isActive)
        {

            // Both brushes for a colour are created on its first request. Freezing makes them
            // unmodifiable, so one instance can be shared by every control.
            if (!m_colorBoxBrushes.ContainsKey(color))
            {
                List<SolidColorBrush> list = new List<SolidColorBrush>();
                SolidColorBrush activeBrush = new SolidColorBrush(Color.FromArgb(255, color.R, color.G, color.B));
                SolidColorBrush desactiveBrush = new SolidColorBrush(Color.FromArgb(100, color.R, color.G, color.B));
                activeBrush.Freeze();
                desactiveBrush.Freeze();

                list.Add(activeBrush);
                list.Add(desactiveBrush);
                m_colorBoxBrushes[color] = list;
            }


            return m_colorBoxBrushes[color][isActive ? 0 : 1];
        }
        #endregion

    }
}
