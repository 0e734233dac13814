/*
 * Displays one grid as a card. The view model's LiveThumbnail is moved into this control's canvas,
 * and the name is colored by activation state. A badge shows the background slot with a brush
 * chosen by output type, and clicking it opens the background selector. While the control is
 * visible, a WinForms timer refreshes the thumbnail every 250 ms. Grid can be set only once, and
 * the control detaches from the view model and the model when the view model raises BeforeDelete.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using WF = System.Windows.Forms;

using LE2.Model.Grid;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for GridThumbnailControl.xaml
    /// </summary>
    public partial class GridThumbnailControl : UserControl
    {
        #region Grid (DP)
        public static readonly DependencyProperty GridProperty;

        static GridThumbnailControl()
        {
            GridProperty = DependencyProperty.Register("Grid", typeof(GridSimulationViewModel), typeof(GridThumbnailControl),
                new PropertyMetadata(null, onGridChanged));
        }
        #endregion

        public GridThumbnailControl()
        {
            InitializeComponent();
            backgroundBox.MouseDown += new MouseButtonEventHandler(backgroundBox_MouseDown);
            m_timer.Interval = 250;
            m_timer.Tick += new EventHandler(timer_Tick);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(GridThumbnailControl_IsVisibleChanged);
        }

        GridSimulationViewModel m_grid;

        /// <summary>
        /// Reverses setGrid: it stops refreshing, drops every subscription and takes LiveThumbnail
        /// out of the canvas. It runs from BeforeDelete, while the view model still holds
        /// LiveThumbnail.
        /// </summary>
        private void onDelete()
        {
            m_timer.Stop();
            m_timer.Tick -= new EventHandler(timer_Tick);
            m_grid.BeforeDelete -= new GridSimulationViewModel.BeforeDeleteHandler(grid_BeforeDelete);
            m_grid.ActivationChange -= new GridSimulationViewModel.ActivationChangeHandler(grid_ActivationChange);
            m_grid.Model.BackgroundChange -= new GridSimulation.BackgroundChangeHandler(Model_BackgroundChange);
            thumbnail.Children.Remove(m_grid.LiveThumbnail);
        }

        public GridSimulationViewModel Grid
        {
            get
            {
                return GetValue(GridProperty) as GridSimulationViewModel;
            }
            set
            {
                SetValue(GridProperty, value);
            }
        }

        /// <summary>
        /// Forwards every change of Grid to setGrid, which throws on any later change once a grid
        /// is set, including a reset to null.
        /// </summary>
        private static void onGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((d as GridThumbnailControl) == null)
                return;
            (d as GridThumbnailControl).setGrid(e.NewValue as GridSimulationViewModel);
        }

        void setGrid(GridSimulationViewModel grid)
        {
            if (m_grid != null)
                throw new Exception("Grid already set");

            if (grid == null)
                return;

            // A WPF element can have only one visual parent, so the shared thumbnail is first
            // removed from the Canvas that holds it.
            if (grid.LiveThumbnail.Parent != null)
                (grid.LiveThumbnail.Parent as Canvas).Children.Remove(grid.LiveThumbnail);
            thumbnail.Margin = new Thickness(5, 0, 0, 0);
            grid.LiveThumbnail.Width = thumbnail.Width;
            grid.LiveThumbnail.Height = thumbnail.Height;
            thumbnail.Children.Add(grid.LiveThumbnail);

            grid.BeforeDelete += new GridSimulationViewModel.BeforeDeleteHandler(grid_BeforeDelete);
            grid.ActivationChange += new GridSimulationViewModel.ActivationChangeHandler(grid_ActivationChange);


            grid.Model.BackgroundChange += new GridSimulation.BackgroundChangeHandler(Model_BackgroundChange);

            // m_grid is assigned before the two calls below because they read it.
            m_grid = grid;

            // Applies the current state once, because the handlers only fire on later changes.
            grid_ActivationChange(grid.IsActivated);
            updateGridBackground();
        }

        void updateGridBackground()
        {
            if (m_grid.Model.Background != null)
            {
                backgroundText.Content = m_grid.BackgroundText;
                backgroundBox.BorderBrush = (Brush)FindResource(getBrushNameForBackground(m_grid.Model.Background.OutputType));
                backgroundBox.Visibility = System.Windows.Visibility.Visible;
            }
            else
                backgroundBox.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Maps an output type to a resource key: a value named X gives "GridBackgroundXBrush".
        /// FindResource throws when no brush with that key is defined.
        /// </summary>
        string getBrushNameForBackground(LE2.Model.Media.MediaSlotOutput.OutputType type)
        {
            return "GridBackground" + type.ToString() + "Brush";
        }

        #region Model Callbacks

        /// <summary>
        /// Background changes come straight from the model, which may not be on the UI thread, so
        /// this handler queues itself on the dispatcher the same way the view model's handlers do.
        /// </summary>
        void Model_BackgroundChange(GridSimulation grid)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        Model_BackgroundChange(grid);
                    }));
                return;
            }

            updateGridBackground();
        }

        void grid_BeforeDelete(GridSimulationViewModel viewModel)
        {
            onDelete();
        }

        /// <summary>
        /// Needs no dispatching, because the view model raises ActivationChange on its dispatcher
        /// thread and setGrid calls this directly.
        /// </summary>
        void grid_ActivationChange(bool isActivated)
        {
            if(isActivated)
                nameBox.Foreground = (Brush)FindResource("ActivatedGridBrush");
            else
                nameBox.Foreground = (Brush)FindResource("DeactivatedGridBrush");

        }

        #endregion

        WF.Timer m_timer = new WF.Timer();

        #region Update

        /// <summary>
        /// Refreshes once as soon as the control becomes visible, so the thumbnail is not stale for
        /// the first 250 ms, and stops the timer while hidden.
        /// </summary>
        void GridThumbnailControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                timer_Tick(null, null);
                m_timer.Start();
            }
            else
                m_timer.Stop();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Visibility can change before Grid is set, so a tick with no grid is skipped.
            if (!this.IsVisible || m_grid == null)
                return;

            m_grid.LiveThumbnail.refreshValues();

        }
        #endregion

        void backgroundBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the mouse-down from bubbling up to the card's
            // ancestors.
            e.Handled = true;
            m_grid.askUserToChangeBackground();
        }
    }
}
