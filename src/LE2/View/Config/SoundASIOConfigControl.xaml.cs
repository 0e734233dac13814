/*
 * Lets the user pick an ASIO driver, tick which of its channels to use and optionally fix a buffer
 * length, then reports the choice through the Accepted or Cancelled event. setModel must supply
 * the manager before the control is shown, because each time it becomes visible populate reloads
 * the buffer settings and driver list from that manager. Choosing a driver writes it straight back
 * to the manager and rebuilds the channel rows from the manager's channel list. The number of
 * ticked channels is capped at the manager's NbSoundAnalysers, and OK passes the ticked indices,
 * in channel order, to the Accepted handler.
 */
using LE;
using LE.Model;
using LE2.Model.Sound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for SoundASIOConfigControl.xaml
    /// </summary>
    public partial class SoundASIOConfigControl : UserControl
    {
        /// <summary>
        /// One checkbox row per channel of the current driver; Index is the channel's position in
        /// ASIOChannels and is what ends up in the accepted channel list.
        /// </summary>
        private class ChannelViewModel
        {
            public bool IsChecked { get; set; }
            public int Index { get; set; }
            public string Name { get; set; }
        }

        public delegate void AcceptedHandler(
                string driver,
                List<int> channels);

        public delegate void CancelledHandler();

        private SoundAnalyserManager m_manager;

        private List<ChannelViewModel> m_channelViewModels = new List<ChannelViewModel>();

        public event AcceptedHandler Accepted;
        public event CancelledHandler Cancelled;

        public SoundASIOConfigControl()
        {
            InitializeComponent();

            drivers.SelectionChanged += drivers_SelectionChanged;
            okBtn.Click += okBtn_Click;
            configureBtn.Click += configureBtn_Click;

            manualBufferBox.Click += ManualBufferBox_Click;

            IsVisibleChanged += SoundASIOConfigControl_IsVisibleChanged;

            // All three channel-area elements start collapsed; drivers_SelectionChanged shows
            // exactly one of them.
            noChannels.Visibility = Visibility.Collapsed;
            noDriverSelected.Visibility = Visibility.Collapsed;
            channels.Visibility = Visibility.Collapsed;
        }

        private void ManualBufferBox_Click(object sender, RoutedEventArgs e)
        {
            bufferBox.IsEnabled = manualBufferBox.IsChecked.Value;
        }

        public void setModel(SoundAnalyserManager manager)
        {
            m_manager = manager;
        }

        private void populate()
        {
            if (m_manager == null)
            {
                return;
            }
            // A null ASIOBufferLength means automatic buffering, so the manual box is ticked only
            // when a length is stored.
            manualBufferBox.IsChecked = m_manager.ASIOBufferLength != null;
            if (m_manager.ASIOBufferLength != null)
            {
                bufferBox.Value = m_manager.ASIOBufferLength.Value;
            }

            // Called directly so bufferBox's enabled state matches the checkbox just set.
            ManualBufferBox_Click(null, null);

            if (m_manager.ASIODrivers.Length > 0)
            {
                drivers.ItemsSource = m_manager.ASIODrivers;
                if (m_manager.ASIODriver != null)
                {
                    drivers.SelectedItem = m_manager.ASIODriver;
                }
                else
                {
                    drivers.SelectedIndex = -1;
                }
                // Invoked explicitly so the channel rows are rebuilt even when assigning
                // SelectedItem raises no selection change; with index -1 this also sets the
                // manager's driver to null.
                drivers_SelectionChanged(null, null);
                configPanel.Visibility = Visibility.Visible;
                noDriverBox.Visibility = Visibility.Hidden;
            }
            else
            {
                configPanel.Visibility = Visibility.Hidden;
                noDriverBox.Visibility = Visibility.Visible;
            }

        }

        void drivers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            String driverName = drivers.SelectedItem as String;

            // The driver is set on the manager before ASIOChannels is read, so the channel list
            // below belongs to the newly selected driver.
            m_manager.ASIODriver = driverName;

            List<ChannelViewModel> viewModelList = new List<ChannelViewModel>();

            noChannels.Visibility = Visibility.Collapsed;
            noDriverSelected.Visibility = Visibility.Collapsed;
            channels.Visibility = Visibility.Collapsed;
            if (m_manager.ASIOChannels.Count > 0)
            {
                List<Int32> selectedChannels = m_manager.ASIOSelectedChannels;
                // With no saved selection the first NbSoundAnalysers channels are ticked, e.g. 2
                // analysers and 4 channels gives channels 0 and 1 checked.
                bool checkAll = selectedChannels.Count == 0;
                int index = 0;
                foreach (String channelName in m_manager.ASIOChannels)
                {
                    ChannelViewModel viewModel = new ChannelViewModel()
                    {
                        Index = index,
                        IsChecked = checkAll ? (index < m_manager.NbSoundAnalysers) : selectedChannels.Contains(index),
                        Name = channelName
                    };
                    viewModelList.Add(viewModel);
                    index++;
                }
                channels.ItemsSource = viewModelList;
                channels.Visibility = Visibility.Visible;
            }
            else if (m_manager.ASIODriver != null || driverName != m_manager.ASIODriver)
            {
                // Shown when the manager holds a driver (or differs from the selection) but
                // reports no channels; otherwise the "no driver selected" element is shown.
                noChannels.Visibility = Visibility.Visible;
            }
            else
            {
                noDriverSelected.Visibility = Visibility.Visible;
            }
            // Replaced on every selection change, so SelectedChannels only ever reflects the
            // current driver's rows.
            m_channelViewModels = viewModelList;
        }

        void SoundASIOConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                populate();
            }
        }

        /// <summary>
        /// Expects the checkbox's Tag to be its ChannelViewModel. The flag is toggled first, and if
        /// that pushes the ticked count above NbSoundAnalysers it is reverted: with 2 analysers and
        /// 2 ticked, ticking a third gives 3 &gt; 2 and it stays unchecked. Unticking always
        /// succeeds.
        /// </summary>
        void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
            {
                return;
            }
            ChannelViewModel viewModel = checkbox.Tag as ChannelViewModel;
            viewModel.IsChecked = !viewModel.IsChecked;
            if (SelectedChannels.Count > m_manager.NbSoundAnalysers)
            {
                viewModel.IsChecked = false;
            }
            checkbox.IsChecked = viewModel.IsChecked;
        }

        private List<Int32> SelectedChannels
        {
            get
            {
                return m_channelViewModels.
                    FindAll(x => x.IsChecked).
                    Select(x => x.Index).ToList();
            }
        }

        void configureBtn_Click(object sender, RoutedEventArgs e)
        {
            m_manager.showASIOConfiguration();
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // The buffer length is stored on the manager before the driver check, so it is kept
            // even when the dialog ends up cancelled.
            if (manualBufferBox.IsChecked.Value)
            {
                m_manager.ASIOBufferLength = (Int32)bufferBox.Value;
            }
            else
            {
                m_manager.ASIOBufferLength = null;
            }

            List<Int32> selectedChannels = SelectedChannels;
            // Accepting needs both a driver and at least one ticked channel; anything less is
            // treated as a cancel.
            if (drivers.SelectedItem != null && selectedChannels.Count > 0)
            {
                if (Accepted != null)
                {
                    Accepted(
                        drivers.SelectedItem as String,
                        selectedChannels
                    );
                }
            }
            else
            {
                cancel();
            }
        }

        private void cancel()
        {
            if (Cancelled != null)
            {
                // The manager's driver is cleared only when a Cancelled handler is attached.
                m_manager.ASIODriver = null;
                Cancelled();
            }
        }
    }
}
