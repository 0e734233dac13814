/*
 * Displays one MIDI device: its name, a status indicator, a checkbox to turn it on or off, its
 * activity and, for input devices, its clock details. Assigning Device moves the control's
 * status-event subscriptions from the old device to the new one and redraws the display. After
 * that, status events, the owner's periodic refreshValues calls and the checkbox all lead to
 * updateStatus. Every path into updateStatus expects a non-null device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LE.Model;
using LE.Model.Midi;
using LE2.Model;
using LE2.View.Grid;

namespace LE2.View.Config
{
    /// <summary>
    /// Logique d'interaction pour MidiDeviceControl.xaml
    /// </summary>
    public partial class MidiDeviceControl : System.Windows.Controls.UserControl
    {
        private MidiManager m_manager;
        private MidiDevice m_device;

        public MidiDeviceControl(MidiManager manager)
        {
            InitializeComponent();
            m_manager = manager;
            // Index -1 marks this indicator as a device activity light rather than a numbered
            // channel.
            activeBox.Index = -1;
            useBox.Click += useBox_Click;
            clockBtn.Click += ClockBtn_Click;
        }

        /// <summary>
        /// Builds a picker list with -1 ("None") in front of the free clock ids, and shows each id
        /// plus one. For example, free ids {0, 2} become "None", "Clock 1", "Clock 3"; picking the
        /// third entry assigns clock 2.
        /// </summary>
        private void ClockBtn_Click(object sender, RoutedEventArgs e)
        {
            List<int> ids = m_manager.FreeClockIds.ToList();
            ids.Insert(0, -1);
            SelectItemInListWindow di = new SelectItemInListWindow(ids.Select(id =>
            {
                if (id == -1)
                    return "None";
                return "Clock " + (id + 1);
            }));
            di.Title = "Select a clock";
            di.SelectedIndex = 0;
            if (!di.ShowDialog().Value)
                return;
            // The button sits inside clockContainer, which updateStatus shows only for enabled
            // input devices, so the cast normally succeeds.
            m_manager.assignClock(ids[di.SelectedIndex], m_device as MidiInputDevice);
        }

        public MidiDevice Device
        {
            get { return m_device; }
            set
            {
                // Unsubscribes from the previous device first, so a reused control stops receiving
                // that device's events.
                if (m_device != null)
                {
                    m_device.Status.OnEvent -= Status_OnEvent;
                    m_device.Status.OnEventCleared -= Status_OnEventCleared;
                }
                m_device = value;
                // Passing null leaves the control detached, and the display is not updated.
                if (value == null) return;
                
                bool isInput = m_device is MidiInputDevice;
                activeBox.ActiveText = isInput ? "Receiving MIDI messages." : "Sending MIDI messages";
                activeBox.DesactiveText = isInput ? "Not receiving MIDI message at the moment." : "Not sending MIDI message at the moment.";
                nameBox.Content = m_device.Name;
                statusControl.ToolTipTitle = m_device.Name;

                m_device.Status.OnEvent += Status_OnEvent;
                m_device.Status.OnEventCleared += Status_OnEventCleared;
                updateStatus();
            }
        }

        public void refreshValues()
        {
            updateStatus();
        }

        private void Status_OnEventCleared(SubsystemStatus.Event e)
        {
            updateStatus();
        }

        private void Status_OnEvent(SubsystemStatus.Event e)
        {
            updateStatus();
        }

        private void useBox_Click(object sender, RoutedEventArgs e)
        {
           // Changes the device's Enabled flag directly, then redraws so the status, activity and
           // clock sections match the new value.
           Device.Enabled = useBox.IsChecked.Value;
           updateStatus();
        }

        private void updateStatus()
        {
            // The status is chosen in priority order: any error or warning comes first, then
            // connected, then disconnected. The tooltip text follows the status chosen.
            if (m_device.Status.HasErrors || m_device.Status.HasWarnings)
            {
                statusControl.Status = DeviceStatusControl.EStatus.error;
                statusControl.ToolTipText = m_device.Status.ToString();
            }
            else if (m_device.IsConnected)
            {
                statusControl.Status = DeviceStatusControl.EStatus.connected;
                statusControl.ToolTipText = "The device is connected and working properly";
            }
            else
            {
                statusControl.Status = DeviceStatusControl.EStatus.disconnected;
                statusControl.ToolTipText = "Not currently used. Check the box to use it.";
            }
            // The checkbox is set again from the device, so it shows the device's actual Enabled
            // value after a click.
            useBox.IsChecked = m_device.Enabled;
            if (m_device.Enabled)
            {
                activityContainer.Visibility = Visibility.Visible;
                activeBox.IsActive = m_device.IsActive;
                if (m_device is MidiInputDevice)
                {
                    clockContainer.Visibility = Visibility.Visible;
                    // A ClockId of -1 means no clock is assigned, and all three fields show "--".
                    // Otherwise the clock is shown counting from 1, so id 0 appears as 1.
                    if (m_device.ClockId != -1)
                    {
                        clockLabel.Content = string.Format("{0}", m_device.ClockId + 1);
                        bpmLabel.Content = m_device.BPM.ToString();
                        timeCodeLabel.Content = LE.View.ViewConstants.formatTimeHoursMinutesSeconds(m_device.TimeCodeMs);
                    }
                    else
                    {
                        clockLabel.Content = "--";
                        bpmLabel.Content = "--";
                        timeCodeLabel.Content = "--";
                    }
                }
            }
            else
            {
                // A disabled device hides both its activity and clock sections, whatever kind of
                // device it is.
                activityContainer.Visibility = Visibility.Collapsed;
                clockContainer.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // The hover animations are looked up by resource key, so FindResource throws if the
            // XAML does not define HoverOn or HoverOff.
            BeginStoryboard((Storyboard)FindResource("HoverOn"));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BeginStoryboard((Storyboard)FindResource("HoverOff"));
        }
    }
}
