/*
 * Draws one emitter on a grid view. In overview mode it shows a scaled image; otherwise it shows a
 * coloured marker whose image depends on whether the emitter has a receptor. Assigning Emitter
 * attaches selection and colour handlers and asks the owning GridSimulationControl to place the
 * control. refreshValues is called with the current receptor state and reapplies only what has
 * changed. Overview instances ignore selection, activity and the marker images.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LE.Model;
using LE2.Model.Grid;
using LE2.Controller.Command;
using System.Windows.Media.Animation;
using LE2.Controller;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for GridEmitterControl.xaml
    /// </summary>
    public partial class GridEmitterControl : UserControl
    {
        private UIElement m_curItem;

        private bool m_isWithReceptor;

        /// <summary>
        /// Brush resource keys are the prefix followed by the colour index, for example index 3
        /// gives SourceBrush3 and SourceWithReceptorBrush3. Those keys must exist in the resources
        /// for setColorIndex to succeed.
        /// </summary>
        const string SOURCE_BRUSH_PREFIX = "SourceBrush";

        public static string getSourceBrushName(int index)
        {
            return SOURCE_BRUSH_PREFIX + index;
        }

        const string SOURCE_WITH_RECEPTOR_BRUSH_PREFIX = "SourceWithReceptorBrush";

        const double INACTIVE_OPACITY = 0.3;

        private bool m_isOverview = false;

        private bool m_isActive = false;
        /// <summary>
        /// Holds the last position pushed to the grid control. refreshValues compares it with the
        /// emitter's position so that an unchanged emitter is not repositioned.
        /// </summary>
        private IntPoint m_position = new IntPoint();
        private GridSimulationControl m_gridControl;
        private Emitter m_emitter;
        private DoubleAnimation m_selectionAnim = new DoubleAnimation();

        public GridEmitterControl(GridSimulationControl gridControl, bool isOverview)
        {
            InitializeComponent();
            m_gridControl = gridControl;
            m_isOverview = isOverview;

            selectionBorder.Opacity = 0;

            if (m_isOverview)
            {
                overviewImage.Visibility = Visibility.Visible;
            }
            else
            {
                overviewImage.Visibility = Visibility.Hidden;
                Opacity = 1;
            }
            
            // m_isWithReceptor is still false here, so centerImage becomes m_curItem before Active
            // is set. This matters because the Active setter dereferences m_curItem. In overview
            // mode, Active returns early and m_curItem is never used.
            updateIsWithReceptor();

            // m_isActive starts false, so this assignment is a real change and applies the hand
            // cursor and full opacity.
            Active = true;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (m_isOverview)
            {
                // The overview image fills 85% of the cell with a 2 px minimum. For example, a
                // 40x30 cell gives 34x25 after truncation.
                overviewImage.Width = Math.Max(2, (int)(RenderSize.Width * 0.85));
                overviewImage.Height = Math.Max(2, (int)(RenderSize.Height * 0.85));
            }
            else if (RenderSize.Width > 0)
            {
                // The markers are square, with a side equal to the width capped at 20. A 12 px
                // cell gives 12, and a 50 px cell gives 20.
                double width = Math.Min(RenderSize.Width, 20);
                image.Width = width;
                image.Height = width;
                centerImage.Width = width;
                centerImage.Height = width;
            }
        }

        private void setColorIndex(int index)
        {                    
            image.Fill = (Brush)FindResource(SOURCE_WITH_RECEPTOR_BRUSH_PREFIX + index);
            centerImage.Fill = (Brush)FindResource(getSourceBrushName(index));
        }

        public Emitter Emitter
        {
            get
            {
                return m_emitter;
            }
            set
            {
                if(m_emitter != null)
                {
                    m_emitter.Selected -= m_emitter_Selected;
                    m_emitter.ColorIndexChanged -= m_emitter_ColorIndexChanged;
                }
                
                m_emitter = value;
                if(m_emitter != null)
                {
                    m_emitter.Selected += m_emitter_Selected;
                    m_emitter.ColorIndexChanged += m_emitter_ColorIndexChanged;
                    setColorIndex(m_emitter.ColorIndex);
                    updatePosition();
                }
            }
        }

        /// <summary>
        /// Emitter must already be set, because its position is read here.
        /// </summary>
        public void refreshValues(bool isWithReceptor)
        {
            if(isWithReceptor != m_isWithReceptor)
            {
                m_isWithReceptor = isWithReceptor;
                updateIsWithReceptor();
            }
            if (this.m_position != this.Emitter.Position)
            {
                updatePosition();
            }
        }

        private void m_emitter_ColorIndexChanged(Emitter emitter)
        {
            setColorIndex(m_emitter.ColorIndex);
        }

        private void m_emitter_Selected(Emitter emitter)
        {
            if (m_isOverview)
            {
                return;
            }

            // Deselection fades the border out over 150 ms, and selection fades it in over 70 ms.
            // Reusing one animation object and calling BeginAnimation replaces any fade that is
            // still running on the border.
            double toOpacity = 0.0;
            double durationMs = 150;
            if(emitter.IsSelected)
            {
                durationMs = 70;
                toOpacity = 1.0;
            }

            m_selectionAnim.To = toOpacity;
            m_selectionAnim.Duration = new Duration(TimeSpan.FromMilliseconds(durationMs));
            selectionBorder.BeginAnimation(UIElement.OpacityProperty, m_selectionAnim);
        }

        private void updateIsWithReceptor()
        {
            if (m_isOverview)
            {
                image.Visibility = Visibility.Hidden;
                centerImage.Visibility = Visibility.Hidden;
            }
            else
            {
                if (m_isWithReceptor)
                {
                    image.Visibility = Visibility.Visible;
                    centerImage.Visibility = Visibility.Hidden;
                    m_curItem = image;
                }
                else
                {
                    image.Visibility = Visibility.Hidden;
                    centerImage.Visibility = Visibility.Visible;
                    m_curItem = centerImage;
                }

                // The newly visible image receives the current activity opacity, because each
                // image keeps its own Opacity.
                if (m_isActive)
                {
                    m_curItem.Opacity = 1.0;
                }
                else
                {
                    m_curItem.Opacity = INACTIVE_OPACITY;
                }
            }
        }

        public bool Active
        {
            get { return m_isActive; }
            set
            {
                // Overview instances never change activity. Setting the current value again does
                // nothing, so the cursor and opacity are not reapplied.
                if (m_isOverview) return;
                if (m_isActive == value) return;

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

        void animateActive(bool isActive)
        {
            double targetOpacity = INACTIVE_OPACITY;
            if (isActive)
            {
                targetOpacity = 1.0;
            }
            // The opacity of whichever marker is current is set immediately, with no animation.
            m_curItem.Opacity = targetOpacity;
        }

        void updatePosition()
        {
            // The cache is updated first so that refreshValues sees it as current. The grid
            // control then converts the model coordinates into the control's placement.
            m_position.X = Emitter.Position.X;
            m_position.Y = Emitter.Position.Y;

            m_gridControl.setEmitterPositionFromModelPosition(this, Emitter.Position.X, Emitter.Position.Y);
        }
    }
}
