/*
 * Shows the USB DMX interfaces found by an AutoEnttecDmxWriter and lets the user choose a device
 * type and a preferred interface. While the control is visible, a 3-second timer re-enumerates
 * devices and reloads type and error status from the writer. m_isUpdatedSuspended is raised during
 * every programmatic update so typeBox selection events do not write back to the writer. setModel
 * must be called before the control becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LE.Model.DmxDevice;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for USBDMXConfigControl.xaml
	/// </summary>
	public partial class USBDMXConfigControl : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Set by the last clicked row button and sent to the writer each time the selection is
		/// applied.
		/// </summary>
		AutoEnttecDmxWriter.DeviceInfo m_preferredDevice = null;
		bool m_isUpdatedSuspended = false;

		AutoEnttecDmxWriter m_dmxWriter;

		/// <summary>
		/// A Windows Forms timer raises Tick on the creating UI thread, so the handler can touch
		/// WPF controls directly.
		/// </summary>
		private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

		public USBDMXConfigControl()
		{
			InitializeComponent();

			typeBox.SelectionChanged += typeBox_SelectionChanged;

			interfaceList.SelectionMode = SelectionMode.Single;

			errorBox.Visibility = Visibility.Collapsed;

			m_refreshTimer.Interval = 3000;
			m_refreshTimer.Tick += m_refreshTimer_Tick;
			this.IsVisibleChanged += USBDMXConfigControl_IsVisibleChanged;
		}

		public void setModel(AutoEnttecDmxWriter dmxWriter)
		{
			m_dmxWriter = dmxWriter;

			updateFromModel();
		}

		private void USBDMXConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible)
			{
				m_refreshTimer.Start();
				// Refreshes at once rather than waiting for the first 3-second tick.
				this.m_refreshTimer_Tick(null, null);
			}
			else
			{
				m_refreshTimer.Stop();
			}
		}

		void m_refreshTimer_Tick(object sender, EventArgs e)
		{
			refresh();
			updateFromModel();
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;

			var btn = (sender as Button);

			// The row button's Tag carries the device info, and anything else in Tag is ignored.
			AutoEnttecDmxWriter.DeviceInfo info = btn.Tag as AutoEnttecDmxWriter.DeviceInfo;

			if (info != null)
			{
				m_preferredDevice = info;
				updateFromSelection();
			}

		}

		void typeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			updateFromSelection();
		}

		void updateFromModel()
		{
			m_isUpdatedSuspended = true;

			// DEVICE_TYPE values match combo box positions, which is why they are cast both ways
			// here and below.
			typeBox.SelectedIndex = (int)m_dmxWriter.PreferredType;

			if (m_dmxWriter.Status.HasErrors)
			{
				errorText.Text = m_dmxWriter.Status.ToString();
				errorBox.Visibility = Visibility.Visible;
			}
			else
			{
				errorBox.Visibility = Visibility.Collapsed;
			}

			m_isUpdatedSuspended = false;
		}

		void updateFromSelection()
		{
			// Skipped during programmatic updates and when nothing is selected (-1).
			if (m_isUpdatedSuspended || typeBox.SelectedIndex == -1) return;

			m_dmxWriter.PreferredType = (AutoEnttecDmxWriter.DEVICE_TYPE)typeBox.SelectedIndex;

			if (m_preferredDevice != null)
			{
				m_dmxWriter.setPreferredDevice(m_preferredDevice);
			}

			refresh();
		}

		public void refresh()
		{
			m_isUpdatedSuspended = true;

			try
			{
				var devices = m_dmxWriter.enumerateDevices();

				// The list keeps its item objects and only matches the count. Example: 3 devices
				// and 1 item give dif 2, so devices[2] and devices[1] are appended, and the loop
				// below then copies devices 0 to 2 onto items 0 to 2 in order.
				var dif = devices.Count - interfaceList.Items.Count;
				if (dif > 0)
				{
					for (int i = 0; i < dif; i++)
					{
						interfaceList.Items.Add(devices[devices.Count - 1 - i]);
					}
				}
				else
				{
					for (int i = 0; i < Math.Abs(dif); i++)
					{
						interfaceList.Items.RemoveAt(interfaceList.Items.Count - 1);
					}
				}

				if (devices.Count > 0)
				{
					int i = 0;
					foreach (var device in devices)
					{
						(interfaceList.Items[i] as AutoEnttecDmxWriter.DeviceInfo).copy(device);
						i++;
					}


					noInterfaceDetectedLabel.Visibility = Visibility.Collapsed;
				}
				else
				{
					noInterfaceDetectedLabel.Visibility = Visibility.Visible;
				}
			}
			catch (Exception)
			{
				// Swallow, nonsense might be queried by the FTD2XX library
			}

			m_isUpdatedSuspended = false;

			// Reloads type and error status after enumeration, which can change the writer's
			// Status.
			updateFromModel();
		}
	}
}
