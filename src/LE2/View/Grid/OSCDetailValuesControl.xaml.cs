/*
 * Shows one row for each OSC value slot of an OSCInputManager, labels each row with the slot's
 * mapped address, and hides rows for slots with no mapping. Setting Manager subscribes to the
 * manager's mapping-change event and then builds the rows. Each later mapping change is queued
 * onto this control's dispatcher to relabel the rows and show or hide them. The owner calls
 * refreshValues to copy current values into the rows. Clicking a row selects it and raises
 * OnSelected, and double-clicking edits the slot's value through a dialog.
 */
using LE2.Model.OSC;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for OSCDetailValuesControl.xaml
    /// </summary>    
    public partial class OSCDetailValuesControl : UserControl
    {
        /// <summary>
        /// Set through Manager and read by every other method, so it must be assigned before
        /// refreshValues is called or any row is clicked or hovered.
        /// </summary>
        private OSCInputManager m_manager;
        /// <summary>
        /// Position i holds the row whose Id is i, which lets SelectedId be used directly as a list
        /// index.
        /// </summary>
        private List<DetailChannelControl> m_controls = new List<DetailChannelControl>();
        private int m_universe = 0;
        
        public OSCDetailValuesControl()
        {
            InitializeComponent();
        }

        public OSCInputManager Manager
        {
            get { return m_manager; }
            set
            {
                m_manager = value;
                m_manager.AddressMappingsChange += M_manager_AddressMappingsChange;
                initGrid();
            }
        }

        private void M_manager_AddressMappingsChange(bool channelUpdated)
        {
            // BeginInvoke queues updateMappings on this control's dispatcher without waiting, so
            // rows are only changed by the thread that owns them; the channelUpdated flag is not
            // used.
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { updateMappings(); }));
        }

        public delegate void OnSelectedHandler(OSCDetailValuesControl control, int id);
        public event OnSelectedHandler OnSelected;

        private int m_selectedId = -1;
        /// <summary>
        /// -1 means no selection, and any other value must be a row index from 0 to MAX_VALUES - 1.
        /// Setting the current id again only scrolls that row into view. Otherwise the old row is
        /// deselected before the new one is selected, so at most one row is marked.
        /// </summary>
        public int SelectedId
        {
            get { return m_selectedId; }
            set
            {
                if (value == m_selectedId)
                {
                    if (m_selectedId != -1)
                    {
                        m_controls[m_selectedId].BringIntoView();
                    }
                    return;
                }

                if (m_selectedId != -1)
                {
                    m_controls[m_selectedId].IsSelected = false;
                }

                m_selectedId = value;

                if (m_selectedId != -1)
                {
                    m_controls[m_selectedId].IsSelected = true;
                    m_controls[m_selectedId].BringIntoView();
                }
            }
        }

        public void refreshValues()
        {
            // Hidden, unmapped rows are refreshed as well.
            foreach(var control in m_controls)
            {
                control.Value = m_manager.getValue(control.Id);
            }
        }

        private void initGrid()
        {
            // Rows are created in Id order, so each row's list position matches its Id.
            for (int i = 0; i < OSCInputManager.MAX_VALUES; i++)
            {
                DetailChannelControl control = new DetailChannelControl();
                control.Id = i;
                control.MouseDown += control_MouseDown;
                control.MouseDoubleClick += Control_MouseDoubleClick;
                control.MouseEnter += control_MouseEnter;

                m_controls.Add(control);
                panel.Children.Add(control);
            }

            updateMappings();
        }

        private void updateMappings()
        {
            bool mapping = false;
            for (int i = 0; i < OSCInputManager.MAX_VALUES; i++)
            {
                m_controls[i].Text = m_manager.getMappingAddressForIndex(i);
                // An empty address marks an unmapped slot. For example, if only slot 3 is mapped,
                // only row 3 stays visible and noMappingBox is collapsed. If no slot is mapped,
                // every row is collapsed and noMappingBox is shown.
                var tempMapping = m_controls[i].Text != "";
                mapping |= tempMapping;
                m_controls[i].Visibility = tempMapping ? Visibility.Visible : Visibility.Collapsed;
            }
            noMappingBox.Visibility = mapping ? Visibility.Collapsed : Visibility.Visible;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Keeps the panel 20 units narrower than the control's new width.
            panel.MaxWidth = sizeInfo.NewSize.Width - 20;
        }

        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var control = sender as DetailChannelControl;
            // The selection is set before OnSelected fires, so listeners already read the new
            // SelectedId.
            SelectedId = control.Id;

            if (OnSelected != null)
            {
                OnSelected(this, control.Id);
            }
        }

        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var control = sender as DetailChannelControl;

            EnterANumberWindow window = new EnterANumberWindow(decimal.MinValue, decimal.MaxValue, 3);
            window.Question = "Enter a new value for " + control.Text;
            // The dialog opens with the slot's current value. Only a confirmed dialog (ShowDialog
            // returns true) writes back; cancelling leaves the value unchanged.
            window.Value = (decimal)m_manager.getValue(control.Id);
            if (window.ShowDialog() == true)
            {
                m_manager.setValue(control.Id, (double)window.Value);
            }
        }

        private void control_MouseEnter(object sender, MouseEventArgs e)
        {
            var control = sender as DetailChannelControl;

            // The address is looked up again on each hover, so the tooltip follows the latest
            // mapping.
            control.setToolTip(m_manager.getMappingAddressForIndex(control.Id));
        }
    }
}
