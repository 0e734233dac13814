/*
 * Shows one universe of a DMX buffer as 512 channel controls built once in the constructor. They
 * are refreshed from the buffer when DMXBuffer or Universe is set or refreshValues is called. A
 * click selects one channel, which is highlighted and reported through OnSelected with the
 * universe and channel index.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using LE2.Model;

namespace LE2.View.Grid
{
    /// <summary>
    /// The 512 channels of one universe of the DMX input buffer, each lit by its value; a click selects a channel (DMX input mode).
    /// </summary>
    public partial class DMXChannelsControl : UserControl
    {
        public delegate void OnSelectedHandler(DMXChannelsControl control, int universe, int id);
        public event OnSelectedHandler OnSelected;

        private const int NB_CHANNELS = 512;
        private List<MidiChannelControl> m_controls = new List<MidiChannelControl>();
        private DMXUniversesBuffer m_dmxBuffer;
        private int m_universe;
        /// <summary>
        /// -1 means no selection, and any other value is an index into m_controls, from 0 to 511.
        /// </summary>
        private int m_selectedId = -1;

        public DMXChannelsControl()
        {
            InitializeComponent();
            for (int i = 0; i < NB_CHANNELS; i++)
            {
                // Each control takes values 0..255, and its Id is its list index, which is also
                // the channel read from the buffer.
                MidiChannelControl control = new MidiChannelControl(0, 255);
                control.Id = i;
                control.MouseDown += control_MouseDown;
                m_controls.Add(control);
                panel.Children.Add(control);
            }
        }

        public DMXUniversesBuffer DMXBuffer
        {
            get { return m_dmxBuffer; }
            set
            {
                m_dmxBuffer = value;
                refreshValues();
            }
        }

        public int Universe
        {
            get { return m_universe; }
            set
            {
                m_universe = value;
                refreshValues();
            }
        }

        public int SelectedId
        {
            get { return m_selectedId; }
            set
            {
                // Setting the same id does nothing, so the control is not scrolled into view
                // again.
                if (value == m_selectedId)
                {
                    return;
                }
                // The old highlight is cleared first, so at most one channel shows as selected.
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
            // Without a buffer, the controls keep their previous values.
            if (m_dmxBuffer == null)
            {
                return;
            }
            foreach (MidiChannelControl control in m_controls)
            {
                control.Value = m_dmxBuffer.value(m_universe, control.Id);
            }
        }

        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MidiChannelControl control = sender as MidiChannelControl;
            SelectedId = control.Id;
            // The event fires on every click, also when the clicked channel was already selected.
            OnSelected?.Invoke(this, m_universe, control.Id);
        }
    }
}
