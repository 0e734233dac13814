/*
 * Lists the MIDI input and output devices and shows which channels are receiving activity. Most of
 * the work waits until a MidiManager is assigned: the setter builds one MidiDeviceControl per
 * device and subscribes to device-list changes. A 500 ms timer runs only while the control is
 * visible; on each tick it refreshes the channel indicators and asks every device control to
 * refresh itself. Rebuilding the device lists first detaches each old device control from its
 * device, then creates new ones.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using LE.Model.Midi;
using LE.View;
using LE2.View.Grid;

namespace LE2.View.Config
{
    /// <summary>
    /// Logique d'interaction pour MidiConfigControl.xaml
    /// </summary>
    public partial class MidiConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A Windows Forms timer; it is started and stopped by MidiConfigControl_IsVisibleChanged.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        private IMainView m_view;
        private MidiManager m_manager;
        /// <summary>
        /// Creates NB_CHANNELS channel indicators labelled from 1. For example, channel index 0 is
        /// shown as 1, and the timer maps the label back with Index - 1.
        /// </summary>
        public MidiConfigControl(IMainView view)
        {
            InitializeComponent();
            m_view = view;
            for(int i=0; i < MidiManager.NB_CHANNELS; i++)
            {
                activityContainer.Children.Add(new ActiveStatusControl(i+1, "Receiving.", "Not receiving."));
            }
            saveCCBox.Click += SaveCCBox_Click;
            m_refreshTimer.Interval = 500;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
            this.IsVisibleChanged += MidiConfigControl_IsVisibleChanged;
        }

        private void SaveCCBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Expects MidiManager to have been set before the box can be clicked, since m_manager
            // is used without a check.
            m_manager.SaveCCToProjectFile = saveCCBox.IsChecked.Value;
        }

        public MidiManager MidiManager
        {
            set
            {
                // A null value is ignored, so the current manager and its device lists stay in
                // place.
                if (value == null)
                    return;
                m_manager = value;
                populate();
                m_manager.DevicesChange += manager_DevicesChange;
                refreshBtn.Click += refreshBtn_Click;
            }
        }

        private void manager_DevicesChange()
        {
            // Rebuilds the lists asynchronously on the control's dispatcher. Any exception during
            // the rebuild is swallowed, and the lists may be left partly built.
            Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                try
                {
                    populate();
                }
                catch (Exception)
                {
                    return;
                }
            }));
        }

        private void populate()
        {
            // Old controls are cleared before new ones are added, so each device appears only once
            // after a rebuild.
            clearMidiControls();
            populateDevices(inputDeviceList, m_manager.InputDevices, noInputDeviceLabel);
            populateDevices(outputDeviceList, m_manager.OutputDevices, noOutputDeviceLabel);
        }

        private void populateDevices(StackPanel container, List<MidiDevice> devices, Label noDeviceLabel)
        {
            // With no devices, the list is collapsed and the "no device" label is shown in its
            // place; otherwise one control is added per device, in list order.
            if (devices.Count == 0)
            {
                container.Visibility = Visibility.Collapsed;
                noDeviceLabel.Visibility = Visibility.Visible;
            }
            else
            {
                container.Visibility = Visibility.Visible;
                noDeviceLabel.Visibility = Visibility.Collapsed;
                foreach (MidiDevice device in devices)
                {
                    MidiDeviceControl control = new MidiDeviceControl(m_manager);
                    control.Device = device;
                    container.Children.Add(control);
                }
            }
        }

        private void clearMidiControls()
        {
            foreach (MidiDeviceControl control in inputDeviceList.Children)
            {
                // Setting Device to null makes MidiDeviceControl unsubscribe from that device's
                // status events. Without this, removed controls would keep reacting to device
                // events.
                control.Device = null;
            }
            inputDeviceList.Children.Clear();
            foreach (MidiDeviceControl control in outputDeviceList.Children)
            {
                control.Device = null;
            }
            outputDeviceList.Children.Clear();
        }

        private void refreshBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // A rescan is requested from the manager first, then the lists are rebuilt from
                // its updated device collections.
                m_manager.scanForDevices();
                populate();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error refreshing MIDI devices", ex);
            }
        }

        private void MidiConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the control becomes visible, it syncs the checkbox, runs one tick at once so
            // the display does not wait 500 ms, then starts the timer. Like SaveCCBox_Click, this
            // needs m_manager to be set.
            if (IsVisible)
            {
                saveCCBox.IsChecked = m_manager.SaveCCToProjectFile;
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Ticks can arrive before a manager is assigned, for example from the visibility
            // handler, so they do nothing until one is set.
            if (m_manager == null)
                return;
            foreach(ActiveStatusControl control in activityContainer.Children)
            {
                control.IsActive = m_manager.isChannelActive(control.Index - 1);
            }
            foreach (MidiDeviceControl control in inputDeviceList.Children)
            {
                control.refreshValues();
            }
            foreach (MidiDeviceControl control in outputDeviceList.Children)
            {
                control.refreshValues();
            }
        }
    }
}
