/*
 * Hosts the monitor view of one grid simulation in its own window and wires its intensity slider,
 * zoom slider, highlight toggle and stay-on-top button to the embedded monitor control. Intensity,
 * zoom, highlight mode and window size are kept in static fields, so the next window opened in the
 * same process starts with them. Assigning Simulation moves the grid event subscriptions and feeds
 * the control; closing the window or deleting the grid clears it again. save and load write and
 * read the layout as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LE.View;
using LE2.Model.Grid;
using LE2.Model;
using static LE.Model.DMXUniverse;
using System.Xml;
using LE.Model;

namespace LE2.View.Grid.Monitor
{
    /// <summary>
    /// Interaction logic for MonitorWindow.xaml
    /// </summary>
    public partial class MonitorWindow : Window
    {
        /// <summary>
        /// These statics outlive any one window. Size.Empty means no window has been sized yet, so
        /// the XAML size is kept.
        /// </summary>
        static double m_lastIntensityMult = 1;
        static double m_lastZoomLevel = 1;
        static bool m_lastExecuteLocate = false;
        static bool m_lastTop = false;
        static Size m_lastWindowSize = Size.Empty;
        /// <summary>
        /// The change handlers are attached after the restored values are set, so restoring does
        /// not re-run them. The main window's Closing is watched so that a stay-on-top window,
        /// which has no owner, can close along with it.
        /// </summary>
        public MonitorWindow(IMainView view)
        {
            InitializeComponent();
            this.SnapsToDevicePixels = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            if (m_lastWindowSize != Size.Empty)
            {
                Width = m_lastWindowSize.Width;
                Height = m_lastWindowSize.Height;
            }
            Closing += this.MonitorWindow_Closing;
            SizeChanged += new SizeChangedEventHandler(this.MonitorWindow_SizeChanged);
            this.IsVisibleChanged += this.MonitorWindow_IsVisibleChanged;
            this.StateChanged += this.MonitorWindow_StateChanged;
            m_view = view;
            highlightModeBtn.IsChecked = monitorControl.ExecuteLocateOnHighlightedReceptor = m_lastExecuteLocate;
            highlightModeBtn.Click += this.HighlightModeBtn_Click;
            monitorControl.ReceptorHighlighted += MonitorControl_ReceptorHighlighted;
            monitorControl.ReceptorsSelected += MonitorControl_ReceptorSelected;
            intensitySlider.Value = monitorControl.IntensityMult = m_lastIntensityMult;
            intensitySlider.ValueChanged += this.IntensitySlider_ValueChanged;
            zoomSlider.Value = monitorControl.ZoomLevel = m_lastZoomLevel;
            zoomSlider.ValueChanged += this.ZoomSlider_ValueChanged;
            setTopMost(m_lastTop);
            topMostBtn.Click += this.TopMostBtn_Click;
            Closed += this.MonitorWindow_Closed;
            Application.Current.MainWindow.Closing += this.MainWindow_Closing;
        }

        /// <summary>
        /// Pulls the window back within the screen bounds whenever it changes state while shown.
        /// </summary>
        private void MonitorWindow_StateChanged(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                ViewConstants.makeSureWindowIsWithinScreenBounds(this);
            }
        }

        private void MonitorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                ViewConstants.makeSureWindowIsWithinScreenBounds(this);
            }
        }

        private void MonitorControl_ReceptorSelected(object sender, List<Receptor> e)
        {
            ReceptorsSelected?.Invoke(this, e);
        }

        public event EventHandler<List<Receptor>> ReceptorsSelected;

        /// <summary>
        /// An owned window closes with its owner on its own. A topmost one has no owner, so it is
        /// closed here unless the main window's closing was cancelled.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!e.Cancel && this.Topmost)
            {
                this.Close();
            }
        }
        /// <summary>
        /// Drops the handler added in the constructor so the main window no longer references this
        /// closed window.
        /// </summary>
        private void MonitorWindow_Closed(object sender, EventArgs e)
        {
            Application.Current.MainWindow.Closing -= this.MainWindow_Closing;
        }
        /// <summary>
        /// A topmost window is given no owner, and turning the option off attaches it to the main
        /// window again; MainWindow_Closing relies on this.
        /// </summary>
        private void setTopMost(bool topMost)
        {
            topMostBtn.IsChecked = topMost;
            Owner = topMost ? null : Application.Current.MainWindow;
            Topmost = topMost;
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "left", this.Left);
            XmlHelpers.setAttribute(node, "top", this.Top);
            XmlHelpers.setAttribute(node, "width", this.Width);
            XmlHelpers.setAttribute(node, "height", this.Height);
            XmlHelpers.setAttribute(node, "topMost", this.Topmost);
            XmlHelpers.setAttribute(node, "zoom", zoomSlider.Value);
            XmlHelpers.setAttribute(node, "intensity", intensitySlider.Value);
            XmlHelpers.setAttribute(node, "maximized", this.WindowState == System.Windows.WindowState.Maximized);
            XmlHelpers.setAttribute(node, "minimized", this.WindowState == System.Windows.WindowState.Minimized);
        }
        /// <summary>
        /// Every attribute except the two window-state flags must be present. Setting the sliders
        /// fires their change handlers, which pass the values to the control and to the statics.
        /// Bounds are corrected before the state is applied, and maximized wins when both flags are
        /// set.
        /// </summary>
        public void load(XmlNode node)
        {
            Left = XmlHelpers.getMandatoryAttributeAsDouble(node, "left");
            Top = XmlHelpers.getMandatoryAttributeAsDouble(node, "top");
            Width = XmlHelpers.getMandatoryAttributeAsDouble(node, "width");
            Height = XmlHelpers.getMandatoryAttributeAsDouble(node, "height");
            setTopMost(XmlHelpers.getMandatoryAttributeAsBool(node, "topMost"));
            ViewConstants.makeSureWindowIsWithinScreenBounds(this);
            zoomSlider.Value = XmlHelpers.getMandatoryAttributeAsDouble(node, "zoom");
            intensitySlider.Value = XmlHelpers.getMandatoryAttributeAsDouble(node, "intensity");
            bool maximized = XmlHelpers.getOptionalAttributeAsBool(node, "maximized", false);
            bool minimized = XmlHelpers.getOptionalAttributeAsBool(node, "minimized", false);
            if (maximized)
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            else if (minimized)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
        }


        private void TopMostBtn_Click(object sender, RoutedEventArgs e)
        {
            setTopMost(topMostBtn.IsChecked.Value);
        }

        void MonitorWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            m_lastWindowSize = e.NewSize;
        }

        private void HighlightModeBtn_Click(object sender, RoutedEventArgs e)
        {
            monitorControl.ExecuteLocateOnHighlightedReceptor = m_lastExecuteLocate = highlightModeBtn.IsChecked.Value;
        }

        /// <summary>
        /// Shows the fixture as id-manufacturer name, then after a carriage return its universe
        /// path and DMXAddress + 1 - addressOffset padded to three digits, for example 0 and 0 give
        /// 001. A null receptor clears the text and cursor.
        /// </summary>
        private void MonitorControl_ReceptorHighlighted(object sender, Receptor e)
        {
            if (e != null)
            {
                var fixture = e.Attribute.Fixture;
                LogicalPart part = fixture.computeDMXUniverseLogicialPart();
                string pathStr = part.ToString();
                highlightStatusBox.Text = string.Format("{2}-{3} {4}\r{0}:{1:000}", pathStr, fixture.DMXAddress + 1 - part.addressOffset, fixture.Id, fixture.Manufacturer, fixture.Name);
                this.Cursor = Cursors.Hand;
            }
            else
            {
                highlightStatusBox.Text = "";
                this.Cursor = null;
            }
        }
        private void IntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            monitorControl.IntensityMult = m_lastIntensityMult = intensitySlider.Value;
        }
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            monitorControl.ZoomLevel = m_lastZoomLevel = zoomSlider.Value;
        }
        /// <summary>
        /// Keys that the window's own controls leave unhandled go to the main view's shortcut
        /// handling, so shortcuts still work while this window has focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled)
            {
                m_view.handleShortcutKey(e.KeyboardDevice.Modifiers, e.Key);
            }
        }
        /// <summary>
        /// Setting the same grid does nothing. Otherwise the handlers move from the old grid to the
        /// new one; null detaches everything but still clears the monitor control, and the title is
        /// refreshed only for a non-null grid.
        /// </summary>
        public GridSimulationViewModel Simulation
        {
            get
            {
                return m_grid;
            }
            set
            {
                if (m_grid == value)
                {
                    return;
                }
                if (m_grid != null)
                {
                    m_grid.BeforeDelete -= m_grid_BeforeDelete;
                    m_grid.Model.NameChanged -= Model_NameChanged;
                    m_grid.GroupNameChange -= m_grid_GroupNameChange;
                }

                m_grid = value;
                if (m_grid != null)
                {
                    m_grid.BeforeDelete += m_grid_BeforeDelete;
                    m_grid.Model.NameChanged += Model_NameChanged;
                    m_grid.GroupNameChange += m_grid_GroupNameChange;
                    updateTitle();
                }
                monitorControl.Simulation = value;
            }
        }

        private void m_grid_GroupNameChange(GridSimulationViewModel viewModel, string groupName)
        {
            updateTitle();
        }

        private void Model_NameChanged(ActivableItem grid, string newName)
        {
            updateTitle();
        }

        /// <summary>
        /// Group name and grid name are joined with no separator.
        /// </summary>
        private void updateTitle()
        {
            Title = m_grid.GroupName + m_grid.Name + " - Monitor";
        }


        /// <summary>
        /// Detaches before closing; the Closing handler then sets Simulation to null again, which
        /// returns early.
        /// </summary>
        private void m_grid_BeforeDelete(GridSimulationViewModel viewModel)
        {
            Simulation = null;
            Close();
        }


        /// <summary>
        /// Clearing Simulation unsubscribes from the grid and its model before focus returns to the
        /// main window.
        /// </summary>
        private void MonitorWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Simulation = null;
            m_view.MainWindow.Focus();
        }

        private IMainView m_view;
        private GridSimulationViewModel m_grid;
    }
}
