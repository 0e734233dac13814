/*
 * Shows one row for each OSC value slot of an OSCInputManager, numbered by slot, and keeps every
 * row visible whether or not the slot is mapped. Setting Manager builds the rows once. The owner
 * calls refreshValues to copy current values into them. Clicking a row selects it and raises
 * OnSelected, double-clicking edits the value through a dialog, and hovering shows the slot's
 * mapped address.
 */
using LE2.Model.OSC;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for OSCValuesControl.xaml
    /// </summary>    
    public partial class OSCValuesControl : UserControl
    {
        /// <summary>
        /// Must be assigned before refreshValues is called or any row event fires, because every
        /// handler reads it.
        /// </summary>
        private OSCInputManager m_manager;
        /// <summary>
        /// List position equals each row's Id, so SelectedId indexes this list directly.
        /// </summary>
        private List<MidiChannelControl> m_controls = new List<MidiChannelControl>();
        private int m_universe = 0;
        
        public OSCValuesControl()
        {
            InitializeComponent();
        }

        public OSCInputManager Manager
        {
            get { return m_manager; }
            set
            {
                m_manager = value;
                // No mapping-change subscription is made here, because rows are labelled by slot
                // number and only the hover tooltip reads the mapping.
                initGrid();
            }
        }

        public delegate void OnSelectedHandler(OSCValuesControl control, int id);
        public event OnSelectedHandler OnSelected;

        private int m_selectedId = -1;
        /// <summary>
        /// -1 clears the selection. Re-selecting the current row only scrolls to it. Otherwise the
        /// previous row is deselected first, so at most one row is marked.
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
            foreach(var control in m_controls)
            {
                control.Value = m_manager.getValue(control.Id);
            }
        }

        private void initGrid()
        {
            for (int i = 0; i < OSCInputManager.MAX_VALUES; i++)
            {
                // Rows are created in Id order, with 0 and 100 passed to every row's constructor.
                MidiChannelControl control = new MidiChannelControl(0,100);
                control.Id = i;
                // The label is the slot index, for example "7" for Id 7.
                control.setText(i.ToString(), "");
                control.MouseDown += control_MouseDown;
                control.MouseDoubleClick += Control_MouseDoubleClick;
                control.MouseEnter += control_MouseEnter;

                m_controls.Add(control);
                panel.Children.Add(control);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Keeps the panel 20 units narrower than the control's new width.
            panel.MaxWidth = sizeInfo.NewSize.Width - 20;
        }

        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var control = sender as MidiChannelControl;
            // The selection is updated before OnSelected fires, so listeners see the new
            // SelectedId.
            SelectedId = control.Id;

            if (OnSelected != null)
            {
                OnSelected(this, control.Id);
            }
        }

        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var control = sender as MidiChannelControl;

            EnterANumberWindow window = new EnterANumberWindow(decimal.MinValue, decimal.MaxValue, 3);
            window.Question = "Enter a new value for channel " + control.Id.ToString();
            // The dialog starts at the slot's current value. Only a confirmed dialog writes back
            // to the manager.
            window.Value = (decimal)m_manager.getValue(control.Id);
            if (window.ShowDialog() == true)
            {
                m_manager.setValue(control.Id, (double)window.Value);
            }
        }

        private void control_MouseEnter(object sender, MouseEventArgs e)
        {
            var control = sender as MidiChannelControl;

            // The address is read on each hover, so the tooltip reflects the current mapping.
            control.setToolTip(m_manager.getMappingAddressForIndex(control.Id));
        }
    }
}
