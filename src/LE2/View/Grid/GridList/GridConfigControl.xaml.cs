/*
 * Lets the user edit one grid simulation's priority and see its name, keeping the priority box and
 * the model in step in both directions. Setting Grid unhooks the previous model's events, hooks
 * the new model's events, then pushes its priority and name into the controls. It also initializes
 * the sliders with the control given to init, so init should run before Grid is assigned.
 */
using LE.Model;
using LE2.Model.Grid;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Grid.GridList
{
    /// <summary>
    /// Logique d'interaction pour GridConfigControl.xaml
    /// </summary>
    public partial class GridConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stored by init and handed to the sliders each time a new grid is assigned.
        /// </summary>
        private OverallControl m_overallControl;
        private GridSimulationViewModel m_grid;

        public GridConfigControl()
        {
            InitializeComponent();

            // The value is written back as a byte, so the box is bounded to the byte range 0 to
            // 255.
            priorityBox.MinValue = 0;
            priorityBox.MaxValue = 255;
            priorityBox.ValueChanged += priorityBox_ValueChanged;
        }

        public void init(OverallControl control)
        {
            m_overallControl = control;
        }

        public GridSimulationViewModel Grid
        {
            get
            {
                return m_grid;
            }
            set
            {
                if(m_grid != null)
                {
                    m_grid.Model.PriorityChange -= Model_PriorityChange;
                    m_grid.Model.NameChanged -= Model_NameChanged;
                    // Runs while m_grid still refers to the old grid, so any value change it
                    // raises goes to that grid and not to the new one.
                    priorityBox.updateValueFromText();
                }
                m_grid = value;
                if (m_grid != null)
                {
                    priorityBox.Value = (decimal)m_grid.Model.Priority;
                    m_grid.Model.PriorityChange += Model_PriorityChange;
                    m_grid.Model.NameChanged += Model_NameChanged;
                    // Called directly once so the name box shows the new grid's name at once; the
                    // handler reads m_grid.Name and ignores its arguments.
                    Model_NameChanged(m_grid.Model, m_grid.Name);
                    sliders.init(m_overallControl, m_grid.Model);
                }
            }
        }

        public void selectSliderByFormula(LE.Model.BaseFormula formula)
        {
            sliders.selectSliderByFormula(formula);
        }

        private void Model_NameChanged(ActivableItem grid, string newName)
        {
            if(m_grid != null)
            {
                selectedItemBox.Text = m_grid.Name;
            }
        }

        private void priorityBox_ValueChanged(NumericEntryControl control)
        {
            if(m_grid != null)
            {
                // The cast to byte cannot overflow because the box is limited to 0 to 255.
                m_grid.Priority = (byte)priorityBox.Value;
            }
        }

        /// <summary>
        /// Model-to-view direction, used when the priority is changed elsewhere.
        /// </summary>
        private void Model_PriorityChange(GridSimulation grid)
        {
            priorityBox.Value = (decimal)grid.Priority;
        }
    }
}
