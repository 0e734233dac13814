/*
 * Settings panel for the TuioManager's network adapter and port, and for the console's OS2L and
 * Ableton Link managers. setModel must be called before the control becomes visible, because the
 * visibility handler reads m_manager and m_console. User edits go straight to the managers, and
 * manager events, which may come from other threads, are re-posted to the application dispatcher
 * before they touch controls. Failures from adapter or port changes are reported through the main
 * view's EventHandler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LE.View;
using LE.Model;
using LE2.Model;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for TUIOConfigControl.xaml
	/// </summary>
	public partial class TUIOConfigControl : UserControl
	{
		LE.View.IMainView m_view;
		IConsole m_console;
		TuioManager m_manager;
		public TUIOConfigControl(LE.View.IMainView view)
		{
			InitializeComponent();

			m_view = view;

			this.IsVisibleChanged += control_IsVisibleChanged;
		}

		void control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// OS2L values and the current adapter are reloaded each time the panel is shown,
			// because they may change while it is hidden.
			if (this.IsVisible)
			{
				networkSelector.Adapter = m_manager.CurNetworkAdapter;
				os2lPortBox.Value = m_console.OS2LManager.Port;
				os2lBeats.IsChecked = m_console.OS2LManager.ProcessBeats;
			}
		}


		public void setModel(TuioManager manager, LE.Model.IConsole console)
		{
			m_manager = manager;
			m_console = console;

			networkSelector.AllowTheAnyAdapter = true;
			networkSelector.PreferredMAC = manager.PreferredNetworkAdapterMAC;
			networkSelector.PreferredIP = manager.PreferredNetworkAdapterIP;
			// Port value given to the selector as its default.
			networkSelector.DefaultPort = 3333;
			networkSelector.Port = manager.Port;
			networkSelector.Adapter = manager.CurNetworkAdapter;
			networkSelector.init(console.NetworkAdapterManager, m_view);
			// Selector events are hooked only after its initial values and init are set, so setup
			// does not trigger the handlers below.
			networkSelector.PortChange += networkSelector_PortChange;
			networkSelector.AdapterChange += networkSelector_AdapterChange;

			abletonLinkEnabledBox.IsChecked = m_console.AbletonLinkManager.IsEnabled;
			m_console.AbletonLinkManager.IsEnabledAtStartupChanged += AbletonLinkManager_IsEnabledAtStartupChanged;

			os2lEnabledBox.IsChecked = m_console.OS2LManager.IsStarted;
			m_console.OS2LManager.IsStartedChanged += OS2LManager_IsStartedChanged;
			os2lPortBox.Value = m_console.OS2LManager.Port;
			os2lBeats.IsChecked = m_console.OS2LManager.ProcessBeats;

			// UI handlers are attached after the boxes are filled, so loading values does not
			// start OS2L or write the port.
			os2lPortBox.ValueChanged += Os2lPortBox_ValueChanged;
			os2lEnabledBox.Click += Os2lEnabledBox_Checked;
			os2lBeats.Click += Os2lBeats_Click;

			abletonLinkEnabledBox.Click += AbletonLinkEnabledBox_Checked;
		}

		private void OS2LManager_IsStartedChanged(object sender, EventArgs e)
		{
			// IsStartedChanged may be raised off the UI thread, so the checkbox and port box are
			// updated through the dispatcher.
			Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
			{
				os2lEnabledBox.IsChecked = m_console.OS2LManager.IsStarted;
				os2lPortBox.Value = m_console.OS2LManager.Port;
			}));
		}

		private void AbletonLinkManager_IsEnabledAtStartupChanged(object sender, EventArgs e)
		{
			Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
			{
				// The checkbox follows the startup setting here, while setModel loads it from
				// IsEnabled.
				abletonLinkEnabledBox.IsChecked = m_console.AbletonLinkManager.IsEnabledAtStartup;
			}));
		}

		private void Os2lPortBox_ValueChanged(NumericEntryControl control)
		{
			m_console.OS2LManager.Port = (int)os2lPortBox.Value;
		}

		private void AbletonLinkEnabledBox_Checked(object sender, RoutedEventArgs e)
		{
			// The startup preference is saved before the live state is applied, and exceptions
			// from either call are swallowed, leaving the checkbox as clicked.
			try
			{
				m_console.AbletonLinkManager.IsEnabledAtStartup = abletonLinkEnabledBox.IsChecked.Value;
				m_console.AbletonLinkManager.setIsEnabled(abletonLinkEnabledBox.IsChecked.Value);
			}
			catch
			{
			}
		}

		private void Os2lEnabledBox_Checked(object sender, RoutedEventArgs e)
		{

			// Each click starts or stops the OS2L manager to match the new checkbox state.
			if (os2lEnabledBox.IsChecked.Value)
			{
				m_console.OS2LManager.start();
			}
			else
			{
				m_console.OS2LManager.stop();
			}
		}

		private void Os2lBeats_Click(object sender, RoutedEventArgs e)
		{
			m_console.OS2LManager.ProcessBeats = os2lBeats.IsChecked.Value;
		}

		void networkSelector_AdapterChange(NetworkAdapter adapter)
		{
			m_manager.CurNetworkAdapter = adapter;

			// Adapter errors are reported only while the panel is shown, while port errors below
			// are always reported.
			if (this.IsVisible && m_manager.Status.HasErrors)
			{
				m_view.EventHandler.onError("Unable to change network adapter", m_manager.Status.ToString());
			}
		}

		void networkSelector_PortChange(int port)
		{
			m_manager.Port = port;

			if (m_manager.Status.HasErrors)
			{
				m_view.EventHandler.onError("Unable to change port", m_manager.Status.ToString());
			}
		}
	}
}
