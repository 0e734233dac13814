using System.Collections.Generic;
using System.Windows.Controls;
using LE.Model;
using LE.View;
using LE2.Controller.Grid;
using LE2.Model.Grid;
using LE2.View.Console;

namespace LE2.View.Grid
{
    /// <summary>
    /// The central editor of the main window: it shows the visible grid in a grid view and gives the other views the
    /// console's view model, the main view, the selection and the scrolling of the grid view.
    /// </summary>
    public partial class OverallControl : UserControl
    {
        public delegate void VisibleSimulationChangeHandler();
        public event VisibleSimulationChangeHandler VisibleSimulationChange;

        private readonly GridSimulationControl m_gridControl = new GridSimulationControl(false);
        private IConsole m_console;
        private ConsoleViewModel m_consoleViewModel;
        private GridSimulation m_visibleSimulation;

        public OverallControl()
        {
            InitializeComponent();
            gridContainer.Child = m_gridControl;
        }

        /// <summary>The main window; set before Console.</summary>
        public IMainView MainView { get; set; }

        /// <summary>The model; setting it builds the console's view model and shows its first grid.</summary>
        public IConsole Console
        {
            get { return m_console; }
            set
            {
                m_console = value;
                m_consoleViewModel = new ConsoleViewModel(value, this);
                List<GridSimulation> grids = value.GridManager.Grids;
                VisibleSimulation = grids.Count > 0 ? grids[0] : null;
            }
        }

        public ConsoleViewModel ConsoleViewModel
        {
            get { return m_consoleViewModel; }
        }

        /// <summary>The grid shown in the grid view.</summary>
        public GridSimulation VisibleSimulation
        {
            get { return m_visibleSimulation; }
            set
            {
                if (m_visibleSimulation == value) return;
                m_visibleSimulation = value;
                m_gridControl.Simulation = value == null ? null : m_consoleViewModel.GridManager.findGridViewModel(value);
                VisibleSimulationChange?.Invoke();
            }
        }

        public List<Receptor> SelectedReceptors
        {
            get
            {
                var controller = m_gridControl.Controller as BaseGridSimulationController<Receptor>;
                return controller != null ? controller.SelectedItems : new List<Receptor>();
            }
            set
            {
                var controller = m_gridControl.Controller as BaseGridSimulationController<Receptor>;
                if (controller != null) controller.SelectedItems = value;
            }
        }

        public List<Emitter> SelectedEmitters
        {
            set
            {
                var controller = m_gridControl.Controller as BaseGridSimulationController<Emitter>;
                if (controller != null) controller.SelectedItems = value;
            }
        }

        public IntPoint getBestPositionToInsertEmitter()
        {
            return m_gridControl.getBestPositionToInsertItem();
        }

        public void scrollToEmitter(Emitter emitter)
        {
            m_gridControl.scrollToEmitter(emitter);
        }

        public void scrollToReceptor(Receptor receptor)
        {
            m_gridControl.scrollToReceptor(receptor);
        }

        public void scrollToNote(GridNote note, bool center)
        {
            m_gridControl.scrollToNote(note, center);
        }
    }
}
