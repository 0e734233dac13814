/*
 * Lists the OSC messages the input manager has ignored and lets the user turn selected ones into
 * address mappings on consecutive channels. After init, a 100 ms timer calls populate until
 * release. populate only appends the messages the manager holds beyond those already shown, then
 * refreshes every shown row. The refresh button clears both the shown list and the manager's list.
 * The visibility handler reads the manager, so init is expected before the control is shown.
 */
using LE2.Model.OSC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static LE2.Model.OSC.OSCManager;


namespace LE2.View.Config.OSC
{
    public partial class OSCIgnoredMessagesControl : UserControl
    {
        OSCInputManager m_manager;
        System.Collections.ObjectModel.ObservableCollection<OSCIgnoredMessageViewModel> m_ignoredMessages = new System.Collections.ObjectModel.ObservableCollection<OSCIgnoredMessageViewModel>();
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that started it, so populate updates the
        /// grid on the UI thread.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();


        public OSCIgnoredMessagesControl()
        {
            InitializeComponent();

            refreshBtn.Click += refreshBtn_Click;
            grid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Extended;
            grid.SelectionChanged += grid_SelectionChanged;
            grid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
            grid.ItemsSource = m_ignoredMessages;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            // Channels run from 0 to MAX_VALUES - 1, the same limit at which the map loop stops.
            channelBox.MaxValue = OSCInputManager.MAX_VALUES - 1;
            mapBtn.Click += mapBtn_Click;
            mapBtn.IsEnabled = false;
            IsVisibleChanged += OSCIgnoredMessagesControl_IsVisibleChanged;


            m_refreshTimer.Interval = 100;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        private void OSCIgnoredMessagesControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Each time the control becomes visible, the channel box suggests the first free
                // channel from 0 onward.
                channelBox.Value = m_manager.getNextFreeChannel(0);
            }
        }

        private void grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            mapBtn.IsEnabled = grid.SelectedItems.Count > 0;
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            populate();
        }

        public void init(OSCInputManager manager)
        {
            m_manager = manager;

            populate();
            m_refreshTimer.Start();
        }

        public void release()
        {
            m_refreshTimer.Stop();
        }

        public void populate()
        {
            if (m_manager == null)
            {
                return;
            }


            // Rows are matched to the manager's list by position. With 3 rows shown and 5 ignored
            // messages, only ignored[3] and ignored[4] are added.
            if (m_manager.NbIgnoredMessages > m_ignoredMessages.Count)
            {
                var ignored = m_manager.getIgnoredMessages();
                for (int i = m_ignoredMessages.Count; i < ignored.Count; i++)
                {
                    var message = new OSCIgnoredMessageViewModel(ignored[i]);
                    m_ignoredMessages.Add(message);
                }
            }

            // Every row is refreshed on each tick, not only the rows just added.
            foreach (var message in m_ignoredMessages)
            {
                message.refresh();
            }

            if (m_ignoredMessages.Count > 0)
            {
                grid.Visibility = Visibility.Visible;
                mapGroup.Visibility = Visibility.Visible;
                noMessageLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                grid.Visibility = Visibility.Collapsed;
                mapGroup.Visibility = Visibility.Collapsed;
                noMessageLabel.Visibility = Visibility.Visible;
            }
        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // The shown rows are cleared first so that the following populate starts appending
            // from index 0.
            m_ignoredMessages.Clear();
            m_manager.clearIgnoredMessages();
            populate();
        }

        private void mapBtn_Click(object sender, RoutedEventArgs e)
        {
            List<OSCIgnoredMessageViewModel> mapped = new List<OSCIgnoredMessageViewModel>();
            // SelectedItems follows the order in which rows were selected, so the rows are sorted
            // by grid position to assign channels from top to bottom.
            var selection = new List<OSCIgnoredMessageViewModel>(grid.SelectedItems.Cast<OSCIgnoredMessageViewModel>().OrderBy(message => grid.Items.IndexOf(message)));
            int channel = (int)channelBox.Value;
            foreach (var message in selection)
            {
                var mapping = m_manager.addAddressMapping(message.Address, channel);
                mapping.min = message.Minimum;
                mapping.max = message.Maximum;
                mapping.nbValues = message.NbValues;
                mapped.Add(message);
                // Each mapping takes as many channels as its message has values, and at least one.
                // Starting at channel 4, a message with 3 values moves the next start to 7; one
                // with 0 values moves it to 5.
                channel += Math.Max(1, message.NbValues);
                // Once the next channel reaches MAX_VALUES the loop stops, and the remaining
                // selected messages stay unmapped and listed.
                if (channel >= OSCInputManager.MAX_VALUES)
                {
                    break;
                }
            }
            // The channel box is left on the first channel after the last mapping, ready for the
            // next batch.
            channelBox.Value = channel;


            // Only messages that received a mapping leave the list; the manager's own ignored list
            // is not changed here.
            foreach (var message in mapped)
            {
                m_ignoredMessages.Remove(message);
            }
        }




    }
}
