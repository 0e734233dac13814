/*
 * Shows one SoundDeviceControl per sound analyser of the console and lets the user reorder them,
 * set loopback and auto-gain delay, and switch the input between waveIn and ASIO. setModel must be
 * called before the control first becomes visible; becoming visible builds the device list once,
 * shows the border for the current input type and starts a timer that refreshes every device row.
 * Choosing ASIO swaps the device list for the embedded SoundASIOConfigControl. Its Accepted event
 * connects ASIO with the chosen channels, and its Cancelled event falls back to waveIn. Row order
 * is changed either by drag and drop, which swaps two rows, or by the per-row up/down moves, and
 * every reorder renumbers the rows.
 */
using LE.Model;
using LE2.Model.Sound;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for SoundConfigControl.xaml
    /// </summary>
    public partial class SoundConfigControl : UserControl
    {
        private LE.Model.IConsole m_console;

        /// <summary>
        /// Ticks every 80 ms; started when the control becomes visible and stopped when it is
        /// hidden.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        private WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<SoundDeviceControl> m_dragMgr;

        public SoundConfigControl()
        {
            InitializeComponent();

            m_refreshTimer.Interval = 80;
            m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);
            refreshBtn.Click += new RoutedEventHandler(refreshBtn_Click);
            asioBtn.Click += asioBtn_Click;
            waveInBtn.Click += waveInBtn_Click;
            useLoopbackBox.Click += UseLoopbackBox_Click;
            autoGainUpDelaySeconds.ValueChanged += AutoGainUpDelaySeconds_ValueChanged;

            asioConfig.Visibility = Visibility.Collapsed;
            asioConfig.Accepted += asioConfig_Accepted;
            asioConfig.Cancelled += asioConfig_Cancelled;

            m_dragMgr = new WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<SoundDeviceControl>(deviceList);
            m_dragMgr.ShowDragAdorner = true;
            m_dragMgr.DragAdornerOpacity = 0.7;
            m_dragMgr.ProcessDrop += new EventHandler<WPF.JoshSmith.ServiceProviders.UI.ProcessDropEventArgs<SoundDeviceControl>>(m_dragMgr_ProcessDrop);

            IsVisibleChanged += new DependencyPropertyChangedEventHandler(SoundConfigControl_IsVisibleChanged);
        }

        void AutoGainUpDelaySeconds_ValueChanged(NumericEntryControl control)
        {
            // Pushed to the sound manager on every value change; there is no separate apply step.
            m_console.SoundManager.AutoGainUpDelaySeconds = (double)autoGainUpDelaySeconds.Value;
        }

        void UseLoopbackBox_Click(object sender, RoutedEventArgs e)
        {
            m_console.SoundManager.UseLoopback = useLoopbackBox.IsChecked.Value;
        }

        void m_dragMgr_ProcessDrop(object sender, WPF.JoshSmith.ServiceProviders.UI.ProcessDropEventArgs<SoundDeviceControl> e)
        {
            // The dragged row swaps places with the row at the drop index instead of shifting the
            // rows between them.
            swapDevice(e.DataItem, deviceList.Items[e.NewIndex] as SoundDeviceControl);
            updateDeviceControlUpDown();
        }

        /// <summary>
        /// Both rows are removed, then reinserted with the lower index filled first so the higher
        /// index is still correct. With [A,B,C,D], d1=A and d2=C, removal leaves [B,D], inserting C
        /// at 0 gives [C,B,D] and inserting A at 2 gives [C,B,A,D].
        /// </summary>
        private void swapDevice(SoundDeviceControl d1, SoundDeviceControl d2)
        {
            int index1 = deviceList.Items.IndexOf(d1);
            int index2 = deviceList.Items.IndexOf(d2);
            deviceList.Items.Remove(d1);
            deviceList.Items.Remove(d2);
            if (index2 < index1)
            {
                deviceList.Items.Insert(index2, d1);
                deviceList.Items.Insert(index1, d2);
            }
            else
            {
                deviceList.Items.Insert(index1, d2);
                deviceList.Items.Insert(index2, d1);
            }
        }

        public void moveDeviceDown(SoundDeviceControl control)
        {
            moveDevice(control, 1);
        }

        public void moveDeviceUp(SoundDeviceControl control)
        {
            moveDevice(control, -1);
        }

        private void moveDevice(SoundDeviceControl control, int direction)
        {
            int index = deviceList.Items.IndexOf(control);
            if (index == -1)
            {
                return;
            }
            deviceList.Items.Remove(control);
            // There is no range check here; updateDeviceControlUpDown clears CanMoveUp on the
            // first row and CanMoveDown on the last.
            deviceList.Items.Insert(index + direction, control);
            updateDeviceControlUpDown();
        }

        /// <summary>
        /// Renumbers every row through setIndex after each reorder, then disables moving up for the
        /// first row and moving down for the last. A single row gets both disabled. Items[0]
        /// requires a non-empty list.
        /// </summary>
        private void updateDeviceControlUpDown()
        {
            int i = 0;
            foreach (SoundDeviceControl soundDeviceControl in deviceList.Items)
            {
                soundDeviceControl.setIndex(i);
                soundDeviceControl.CanMoveUp = true;
                soundDeviceControl.CanMoveDown = true;
                i++;
            }
            (deviceList.Items[0] as SoundDeviceControl).CanMoveUp = false;
            (deviceList.Items[deviceList.Items.Count - 1] as SoundDeviceControl).CanMoveDown = false;
        }

        void SoundConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                doLateInit();
                asioBorder.Visibility = Visibility.Collapsed;
                waveInBorder.Visibility = Visibility.Collapsed;
                // Any input type other than waveIn is shown with the ASIO border.
                if (m_console.SoundManager.InputType == SoundAnalyserManager.InputTypeEnum.waveIn)
                {
                    waveInBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    asioBorder.Visibility = Visibility.Visible;
                }

                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        public void setModel(LE.Model.IConsole console)
        {
            m_console = console;
        }

        private void doLateInit()
        {
            // The list is built only on the first showing that finds it empty; later showings keep
            // the existing rows and their order.
            if (deviceList.Items.Count > 0)
            {
                return;
            }

            for (int i = 0; i < m_console.NbSoundAnalysers; i++)
            {
                SoundDeviceControl soundDeviceControl = new SoundDeviceControl(this);
                soundDeviceControl.setDevice(m_console.getSoundAnalyser(i));
                deviceList.Items.Add(soundDeviceControl);
            }
            updateDeviceControlUpDown();

            useLoopbackBox.IsChecked = m_console.SoundManager.UseLoopback;
            asioConfig.setModel(m_console.SoundManager);
            autoGainUpDelaySeconds.Value = (decimal)m_console.SoundManager.AutoGainUpDelaySeconds;
        }

        void asioConfig_Cancelled()
        {
            asioConfig.Visibility = Visibility.Collapsed;
            deviceList.Visibility = Visibility.Visible;
            footer.Visibility = Visibility.Visible;
            // Falling back through waveInBtn_Click reconnects waveIn if the manager is not already
            // on it.
            waveInBtn_Click(null, null);
        }

        void asioConfig_Accepted(
            string driver, 
            List<int> channels)
        {
            asioConfig.Visibility = Visibility.Collapsed;
            deviceList.Visibility = Visibility.Visible;
            footer.Visibility = Visibility.Visible;
            asioBorder.Visibility = Visibility.Visible;
            waveInBorder.Visibility = Visibility.Collapsed;
            // The loopback option is shown only in waveIn mode, as waveInBtn_Click restores it.
            useLoopbackBox.Visibility = Visibility.Collapsed;
            // The driver is stored before connectASIO is called with the accepted channel indices.
            m_console.SoundManager.ASIODriver = driver;
            m_console.SoundManager.connectASIO(channels);
        }

        void waveInBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_console.SoundManager.InputType != SoundAnalyserManager.InputTypeEnum.waveIn)
            {
                m_console.SoundManager.connectWaveIn();
            }
            asioBorder.Visibility = Visibility.Collapsed;
            waveInBorder.Visibility = Visibility.Visible;
            useLoopbackBox.Visibility = Visibility.Visible;
        }

        void asioBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only swaps the views; the input is not changed until the ASIO control raises
            // Accepted or Cancelled. The footer is Hidden rather than Collapsed, so it keeps its
            // layout space.
            deviceList.Visibility = Visibility.Collapsed;
            asioConfig.Visibility = Visibility.Visible;
            footer.Visibility = Visibility.Hidden;
        }

        void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_console.SoundManager.refreshDevices();
            }
            catch (Exception ex)
            {
                // Refresh failures are reported through the console's error handler rather than
                // propagating out of the click handler.
                m_console.EventHandler.onError(
                    "Error refreshing music input devices", ex
                );
            }
        }

        void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Guards against a tick that arrives after the control has been hidden.
            if (!IsVisible)
            {
                return;
            }

            foreach (Object deviceControlObj in deviceList.Items)
            {
                ((SoundDeviceControl)deviceControlObj).refreshValues();
            }
        }
    }
}
