/*
 * Defines the payload carried by every grid-list node and the leaf node for one grid simulation.
 * The leaf colors itself by activation state and labels itself with the simulation's name and
 * activable id. Model events raised off the UI thread are re-posted to the Dispatcher before the
 * node is updated. delete removes the three handlers added in the constructor.
 */
using LE2.Model.Grid;
using LE2.View.TreeViewHelper;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;

namespace LE2.View.Grid.GridList
{
    /// <summary>
    /// Group nodes set only group and simulation nodes set only simulation, so the other field
    /// stays null.
    /// </summary>
    public class GridListItemData
    {
        public GridGroup group = null;
        public GridSimulation simulation = null;
    }

    public class GridListSimulationViewModel : TreeNodeViewModel<GridListItemData>
    {
        /// <summary>
        /// Looked up once from application resources and shared by all simulation nodes.
        /// </summary>
        private static System.Windows.Media.Brush m_activeBrush;
        private static System.Windows.Media.Brush m_unactiveBrush;

        static GridListSimulationViewModel()
        {
            m_activeBrush = System.Windows.Application.Current.FindResource("ActivatedGridBrush") as System.Windows.Media.Brush;
            m_unactiveBrush = System.Windows.Application.Current.FindResource("DeactivatedGridBrush") as System.Windows.Media.Brush;

        }

        public GridListSimulationViewModel(GridSimulation simulation, GridListGroupViewModel parent)
            : base(simulation.Name, parent)
        {
            Data.simulation = simulation;
            simulation.NameChanged += simulation_NameChanged;
            simulation.ActivationChange += simulation_ActivationChange;
            simulation.ActivableIdChanged += simulation_ActivableIdChanged;
            updateStatus();
        }

        private void simulation_ActivationChange(bool activated)
        {
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { simulation_ActivationChange(activated); });
                return;
            }

            updateStatus();
        }

        private void updateStatus()
        {
            ColorBrush = Data.simulation.IsActivated ? m_activeBrush : m_unactiveBrush;
            string activableIdStr = Data.simulation.Name;
            if (Data.simulation.ActivableId != "")
            {
                activableIdStr += " @" + Data.simulation.ActivableId;
            }
            setNameWithoutFilter(activableIdStr);
        }

        protected override void delete()
        {
            Data.simulation.NameChanged -= simulation_NameChanged;
            Data.simulation.ActivationChange -= simulation_ActivationChange;
            Data.simulation.ActivableIdChanged -= simulation_ActivableIdChanged;
            base.delete();
        }

        private void simulation_NameChanged(ActivableItem grid, string newName)
        {
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { simulation_NameChanged(grid, newName); });
                return;
            }
            // Reads the name from the model rather than from newName, then queues the full label
            // rebuild for a later dispatcher pass.
            Name = Data.simulation.Name;
            Dispatcher.BeginInvoke((MethodInvoker)(() => { updateStatus(); }));
        }

        private void simulation_ActivableIdChanged(ActivableItem item)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { simulation_ActivableIdChanged(item); });
                return;
            }
            updateStatus();
        }

        protected override string computeSortingName()
        {
            // The "a" prefix pairs with the "___" used for group keys.
            return "a" + Data.simulation.Name;
        }
    }
}
