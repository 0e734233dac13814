/*
 * WiiManager keeps a fixed set of four WiiDevice slots, and each slot registers fifteen
 * VariableFormula entries (buttons, accelerometer axes, nunchuk) in the manager's shared formula
 * list. setup creates the slots. firstInitialization then works on a background task: it removes
 * stale Nintendo Bluetooth pairings and calls scanForDevices, which lists wiimotes through
 * WiimoteLib, binds each one to a slot and closes any slot left unbound. evaluate copies each
 * connected wiimote's state into its formulas, smoothing the axes, and getState reads a formula
 * back by name. scanForNewBluetoothDevices pairs new remotes over Bluetooth by polling their
 * connection state. WiiDevice.connect and close lock the object passed to setup, so setup must run
 * before any device connects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WiimoteLib;
using System.Windows.Threading;
using System.Windows;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.ComponentModel;
using System.Threading.Tasks;

namespace LE.Model.Wii
{
	public class WiiManager
	{
		/// <summary>
		/// Manager-level status; setup makes it the Parent of each slot's own status.
		/// </summary>
		SubsystemStatus					m_status			= new SubsystemStatus();
		List<WiiDevice>					m_devices			= new List<WiiDevice>();
		/// <summary>
		/// Holds the variables of every slot, fifteen per slot, so sixty after setup with four
		/// slots.
		/// </summary>
		List<IFormula>					m_formulas			= new List<IFormula>();
		public const int				MAX_WIIMOTES		= 4;
		object							m_lockObject;

		/// <summary>
		/// Slots are created in order, so each slot's Index equals its position in m_devices, which
		/// scanForDevices relies on when it indexes connected[dev.Index].
		/// </summary>
		public void setup( object lockObject )
		{
			m_lockObject	= lockObject;

			// create our devices
			try
			{
				for ( int wi = 0; wi < MAX_WIIMOTES; ++wi )
				{
					WiiDevice dev	= new WiiDevice( this, wi );
					dev.Status.Parent	= Status;
					m_devices.Add( dev );
				}
			}
			catch ( Exception e )
			{
				Status.setErrorAndThrow( new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Internal,
					"Internal error creating wii devices",
					e
				) );
			}
		}

		public void firstInitialization()
		{
			// Runs on a thread-pool task so the caller returns at once; failures are recorded in
			// Status.Error instead of reaching the caller.
			Task.Run( () =>
			{
				try
				{
					// remove disconnected wiimotes; required on Win10 when trying to connect to them
					try
					{
						// removeDisconnectedWiimotes rethrows only PlatformNotSupportedException;
						// it is recorded as an error here, but the scan below still runs.
						removeDisconnectedWiimotes();
					}
					catch ( PlatformNotSupportedException e )
					{
						Status.Error	= new SubsystemStatus.Event(
											SubsystemStatus.EventClass.Internal,
											"Unable to automatically scan for Wiimotes. Make sure the Bluetooth radio is ON or try adding your Wiimotes in Windows directly.",
											e
						);
					}

					// connect to devices at startup
					scanForDevices();
				}
				catch ( Exception e )
				{
					// Also catches anything that scanForDevices raises through setErrorAndThrow.
					Status.Error	= new SubsystemStatus.Event(
										SubsystemStatus.EventClass.Internal,
										"Internal error scanning for wii devices",
										e
					);
				}
			} );
		}

		public object LockObject
		{
			get { return m_lockObject; }
		}

		/// <summary>
		/// Returns the live list, not a copy.
		/// </summary>
		public List<WiiManager.WiiDevice> Devices
		{
			get { return m_devices; }
		}

		public SubsystemStatus Status
		{
			get { return m_status; }
		}

		public bool IsConnected
		{
			get
			{
				foreach ( WiiDevice dev in m_devices )
				{
					if ( dev.IsConnected )
						return true;
				}

				return false;
			}
		}

		public void evaluate()
		{
			foreach ( WiiDevice dev in m_devices )
			{
				dev.evaluate();
			}
		}

		public void stop()
		{
			foreach ( WiiDevice dev in m_devices )
			{
				dev.close();
			}
		}

		public void scanForDevices()
		{
			// -1 means no preferred slot for a newly found wiimote.
			scanForDevices( -1 );
		}

		/// <summary>
		/// addNewDeviceIndex must be -1 or a valid slot index, because findWiiDeviceFor indexes
		/// m_devices with it.
		/// </summary>
		public void scanForDevices( int addNewDeviceIndex )
		{
			// scan for wiimote devices
			WiimoteCollection wmc		= new WiimoteCollection();
			try
			{
				wmc.FindAllWiimotes();
				// The error is cleared only when enumeration succeeds; when no wiimote is found
				// the earlier status is left as it was.
				Status.clearError();
			}
			catch ( WiimoteLib.WiimoteNotFoundException )
			{
				// no wiimote found... not an error
			}
			catch ( Exception e )
			{
				Status.setErrorAndThrow( new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Internal,
					"Error enumerating wii devices",
					e
				) );
			}

			// associate them with our wiimote devices
			bool[]	connected	= new bool[m_devices.Count];
			for ( int i = 0; i < m_devices.Count; ++i )
			{
				connected[i]	= false;
			}

			// Slots not marked in this loop are closed afterwards, so a remote that vanished since
			// the last scan is released.
			foreach ( Wiimote wm in wmc )
			{
				try
				{
					WiiDevice dev	= findWiiDeviceFor( wm, addNewDeviceIndex );
					if ( dev != null )
					{
						// connect closes the slot first, so a wiimote that is already bound is
						// reconnected rather than attached twice.
						dev.connect( wm );
						connected[dev.Index]	= true;
					}
				}
				catch ( Exception e )
				{
					Status.setErrorAndThrow( new SubsystemStatus.Event(
						SubsystemStatus.EventClass.Internal,
						"Internal error connecting to wii devices",
						e
					) );
				}
			}
			// close wiimote devices not present
			for ( int i = 0; i < m_devices.Count; ++i )
			{
				if ( !connected[i] )
				{
					m_devices[i].close();
				}
			}
		}

		
		/// <summary>
		/// Picks a slot in priority order: the slot already bound to this wiimote, then the
		/// requested slot if it is free, then the first free slot. For example, with slots 0 and 1
		/// connected, a request for 3 gives slot 3, and -1 gives slot 2. It returns null when all
		/// slots are taken, and that wiimote is skipped.
		/// </summary>
		private WiiDevice findWiiDeviceFor( Wiimote wm, int addNewDeviceIndex )
		{
			// check for existence
			foreach ( WiiDevice dev in m_devices )
			{
				if ( dev.isItThisWiimote( wm ) )
				{
					return dev;
				}
			}

			// try adding at new device index?
			if ( addNewDeviceIndex != -1  &&  !m_devices[addNewDeviceIndex].IsConnected )
			{
				return m_devices[addNewDeviceIndex];
			}

			// check for free wiimote device
			foreach ( WiiDevice dev in m_devices )
			{
				if ( !dev.IsConnected )
				{
					return dev;
				}
			}

			// out of luck
			return null;
		}

		private void removeDisconnectedWiimotes()
		{
			// Every exception except PlatformNotSupportedException is swallowed, so a Bluetooth
			// failure here never stops the wiimote scan.
			try
			{
                using ( BluetoothClient btc = new BluetoothClient() )
				{
					btc.InquiryLength	= TimeSpan.FromMilliseconds( 10 );
                    // Lists only remembered (paired) devices, using a very short inquiry.
                    BluetoothDeviceInfo[] btdevs = btc.DiscoverDevices(255, false, true, false);
                    foreach ( BluetoothDeviceInfo btdev in btdevs )
					{
						// Any remembered device whose name contains "Nintendo" and that is not
						// connected has its pairing removed.
						if ( btdev.DeviceName.Contains( "Nintendo" )  &&  !btdev.Connected  &&  btdev.Remembered )
						{
							BluetoothSecurity.RemoveDevice( btdev.DeviceAddress );
						}
					}
				}
			}
			catch ( PlatformNotSupportedException )
			{
				// need to pass this through
				throw;
			}
			catch ( Exception )
			{
				// fail silently
			}
		}

		/// <summary>
		/// Works in two phases. First it tries already-remembered devices with a 3 s connect
		/// timeout. If none connects, it runs up to three 2 s discoveries, each trying unremembered
		/// devices with a 10 s timeout. Cancellation is checked before each long scan, and
		/// progress.end always runs.
		/// </summary>
		public bool scanForNewBluetoothDevices( WorkProgress progress )
		{
			try
			{
                using ( BluetoothClient btc = new BluetoothClient() )
				{
					// first scan for unremebered wiimotes - try to connect without anything asking user for permission
					btc.InquiryLength	= TimeSpan.FromMilliseconds( 100 );	// faster time to respect Bluetooth spec
                    BluetoothDeviceInfo[] btdevs = btc.DiscoverDevices(255, false, true, false);
                    if ( connectToNintendoDevice( btdevs, 3000, true, progress ) )
					{
						// done!
						return true;
					}

					// didn't find one, go for longer scan
					btc.InquiryLength	= TimeSpan.FromMilliseconds( 2000 );

					for ( int i = 0; i < 3; ++i )
					{
						if ( progress.IsCancelled )
							return false;

						// Discovers all devices with the library defaults; connectToNintendoDevice
						// keeps only the unremembered ones, since remembered is false here.
						btdevs	= btc.DiscoverDevices();
						if ( connectToNintendoDevice( btdevs, 10000, false, progress ) )
						{
							// done!
							return true;
						}
					}

					return false;
				}
			}
			catch ( PlatformNotSupportedException e )
			{
				throw new Exception( "Unable to automatically scan for Wiimotes. Make sure the Bluetooth radio is ON or try adding your Wiimotes in Windows directly.", e );
			}
			catch ( Exception e )
			{
				throw new Exception( "Error scanning for Wiimote", e );
			}
			finally
			{
				progress.end();
			}
		}

		/// <summary>
		/// Handles only the first matching device and returns its result; if that device fails to
		/// connect, later entries in the array are not tried.
		/// </summary>
		private bool connectToNintendoDevice( BluetoothDeviceInfo[] btdevs, int connectTimeout, bool remembered, WorkProgress progress )
		{
			foreach ( BluetoothDeviceInfo btdev in btdevs )
			{
				btdev.Refresh();
				if (  btdev.DeviceName.Contains( "Nintendo" )  &&  !btdev.Connected  &&  btdev.Remembered == remembered )
				{
					// remove if very old pairing
					if ( remembered  &&  btdev.InstalledServices.Length > 0 )
					{
						// Asks for the service records of the first installed service; if that
						// throws, the pairing is treated as stale, removed, and the loop moves on.
						try
						{
							BluetoothService service	= btdev.InstalledServices[0];
							// The records are not used; only whether the call throws matters.
							ServiceRecord[] svcrec		= btdev.GetServiceRecords( service );
						}
						catch ( Exception )
						{
							BluetoothSecurity.RemoveDevice( btdev.DeviceAddress );
							continue;
						}
					    
					}

					// a nintendo device! Attempt to pair.
					progress.SubTitle	= "Wiimote found! Connecting...";

					// remove existing records?
					BluetoothSecurity.RemoveDevice( btdev.DeviceAddress );

					// enable HID service
					btdev.SetServiceState( BluetoothService.HumanInterfaceDevice, false );
					// Switching HID off and then on makes Windows register the device again as an
					// input device.
					btdev.SetServiceState( BluetoothService.HumanInterfaceDevice, true );

					int timeout = 0;
					int pollIntervalMs        = 300;
					// Polls every 300 ms. With connectTimeout 10000 this gives up to 34 sleeps,
					// because the 34th pass starts at 9900 < 10000 and ends at 10200; with 3000 it
					// gives 10 sleeps.
					while ( timeout < connectTimeout  &&  !btdev.Connected )
					{
						btdev.Refresh();
						Thread.Sleep( pollIntervalMs );
						timeout += pollIntervalMs;
						btdev.Refresh();
					}

					if ( !btdev.Connected )
					{
						progress.SubTitle	= "Unable to connect to wiimote. Is it still in discovery mode?";

						// remove to allow future connection
						BluetoothSecurity.RemoveDevice( btdev.DeviceAddress );
						// The pairing is dropped so that the next attempt starts from an unpaired
						// device.
						return false;
					}

					progress.SubTitle	= "Connected!";
					return true;
				}

			}

			return false;
		}




		public List<IFormula> Formulas
		{
			get { return m_formulas; }
		}

		/// <summary>
		/// wiimoteIndex is zero-based. For example, index 0 and attribute "a" give "wii.remote1.a".
		/// An unknown name returns 0.
		/// </summary>
		public double getState( int wiimoteIndex, string attribute )
		{
			string variableName		= string.Format( "{0}{1}.{2}", WiiDevice.VAR_PREFIX, wiimoteIndex + 1, attribute );

			IFormula formula		= m_formulas.Find( ( x ) => { return x.Name == variableName; } );
			if ( formula != null )
			{
				return formula.Value;
			}

			return 0;
		}

		/// <summary>
		/// Every variable gets the range 0 to 100, matching the values that setBoolState and
		/// setAxelState produce.
		/// </summary>
		private VariableFormula addVariable( string name, string description )
		{
			VariableFormula formula				= new VariableFormula( name );
			formula.Description					= description;
			formula.setMinMax( 0, 100 );
			m_formulas.Add( formula );
			return formula;
		}

		/// <summary>
		/// One slot; it holds a WiimoteLib handle, or null when disconnected, so IsConnected is
		/// simply m_wm != null.
		/// </summary>
		public class WiiDevice
		{
			public const string VAR_PREFIX		= "wii.remote";
			/// <summary>
			/// Stored one-based; Index converts it back to zero-based.
			/// </summary>
			int							m_index; // 1...maxwii
			Wiimote						m_wm;

			VariableFormula				m_a;
			VariableFormula				m_b;
			VariableFormula				m_1;
			VariableFormula				m_2;
			VariableFormula				m_up;
			VariableFormula				m_down;
			VariableFormula				m_left;
			VariableFormula				m_right;
			VariableFormula				m_x;
			VariableFormula				m_y;
			VariableFormula				m_z;
			VariableFormula				m_nunchukC;
			VariableFormula				m_nunchukZ;
			VariableFormula				m_nunchukX;
			VariableFormula				m_nunchukY;
			public delegate void ExtensionChangeHandler( WiiDevice wm );
			public event ExtensionChangeHandler ExtensionChange;
			WiiManager					m_manager;
			SubsystemStatus				m_status;

			public WiiDevice( WiiManager manager, int index )
			{
				m_status			= new SubsystemStatus();
				m_manager			= manager;
				m_index				= index + 1;

				// For slot 0 the prefix is "wii.remote1.".
				string prefix			= VAR_PREFIX + m_index.ToString() + ".";

				m_a					= manager.addVariable( prefix + "a"			, "Wiimote " + m_index.ToString() + ", A button" );
				m_b					= manager.addVariable( prefix + "b"			, "Wiimote " + m_index.ToString() + ", B button" );
				m_1					= manager.addVariable( prefix + "1"			, "Wiimote " + m_index.ToString() + ", 1 button" );
				m_2					= manager.addVariable( prefix + "2"			, "Wiimote " + m_index.ToString() + ", 2 button" );
				m_up				= manager.addVariable( prefix + "up"		, "Wiimote " + m_index.ToString() + ", up button" );
				m_down				= manager.addVariable( prefix + "down"		, "Wiimote " + m_index.ToString() + ", down button" );
				m_left				= manager.addVariable( prefix + "left"		, "Wiimote " + m_index.ToString() + ", left button" );
				m_right				= manager.addVariable( prefix + "right"		, "Wiimote " + m_index.ToString() + ", right button" );
				m_x					= manager.addVariable( prefix + "x"			, "Wiimote " + m_index.ToString() + ", X axis" );
				m_y					= manager.addVariable( prefix + "y"			, "Wiimote " + m_index.ToString() + ", Y axis" );
				m_z					= manager.addVariable( prefix + "z"			, "Wiimote " + m_index.ToString() + ", Z axis" );
				m_nunchukC			= manager.addVariable( prefix + "nunchuk.c"	, "Wiimote " + m_index.ToString() + ", nunchuk C button" );
				m_nunchukZ			= manager.addVariable( prefix + "nunchuk.z"	, "Wiimote " + m_index.ToString() + ", nunchuk Z button" );
				m_nunchukX			= manager.addVariable( prefix + "nunchuk.x"	, "Wiimote " + m_index.ToString() + ", nunchuk X axis" );
				m_nunchukY			= manager.addVariable( prefix + "nunchuk.y"	, "Wiimote " + m_index.ToString() + ", nunchuk Y axis" );
			}

			public int Index
			{
				get { return m_index - 1; }
			}

			public SubsystemStatus Status
			{
				get
				{
					return m_status;
				}
			}

			public bool isItThisWiimote( Wiimote wm )
			{
				if ( m_wm == null )
				{
					return false;
				}

				// A wiimote is identified by its HID device path.
				return m_wm.HIDDevicePath == wm.HIDDevicePath;
			}

			public void connect( Wiimote wm )
			{
				// Closing first releases any previous remote in this slot, together with its LEDs
				// and event handler.
				close();

				try
				{
					lock ( m_manager.LockObject )
					{
						m_wm				= wm;
						wm.Connect();
						// Asks for reports that include accelerometer and extension data.
						wm.SetReportType( InputReport.ExtensionAccel, true );
						wm.WiimoteExtensionChanged += new EventHandler<WiimoteExtensionChangedEventArgs>( wm_WiimoteExtensionChanged );
						// Lights one LED per slot: slot 1 gives 2^0 = 1, slot 2 gives 2, slot 3
						// gives 4, slot 4 gives 8.
						wm.SetLEDs( (int) Math.Pow( 2, m_index - 1 ) );
					}

					Status.clearError();
				}
				catch ( Exception e )
				{
					// close resets m_wm so the slot reads as disconnected. The error is set after
					// close because close clears errors.
					close();
					Status.Error		= new SubsystemStatus.Event(
						SubsystemStatus.EventClass.Internal,
						"Error connecting to wiimote " + m_index.ToString(),
						e
					);
				}
			}

			void wm_WiimoteExtensionChanged( object sender, WiimoteExtensionChangedEventArgs e )
			{
				if ( ExtensionChange != null )
					ExtensionChange( this );
			}

			public bool IsConnected
			{
				get { return m_wm != null; }
			}

			public int Battery
			{
				get
				{
					if ( !IsConnected )
						return 0;

					// Clamped to the range 0 to 100.
					int ret			= (int) m_wm.WiimoteState.Battery;
					if ( ret < 0 )
						ret		= 0;
					else if ( ret > 100 )
						ret		= 100;
					
					return ret;
				}
			}

			public string Name
			{
				get
				{
					string name		= "Wiimote " + m_index.ToString();

					// With an extension plugged in the result reads, for example, "Wiimote 2
					// (+Nunchuk)".
					if ( IsConnected  &&  m_wm.WiimoteState.Extension  &&  m_wm.WiimoteState.ExtensionType != ExtensionType.None )
					{
						name		+= " (+" + m_wm.WiimoteState.ExtensionType.ToString() + ")";
					}

					return name;
				}
			}

			public void close()
			{
				if ( m_wm != null )
				{
					// close stream
					lock ( m_manager.LockObject )
					{
						try
						{
							// Lights all four LEDs before disconnecting. Any failure is ignored,
							// and m_wm is cleared either way.
							m_wm.SetLEDs( true, true, true, true );
							m_wm.Disconnect();
							// Removing a newly created delegate works because delegates compare
							// equal by target and method.
							m_wm.WiimoteExtensionChanged -= new EventHandler<WiimoteExtensionChangedEventArgs>( wm_WiimoteExtensionChanged );
						}
						catch  { }
						m_wm				= null;
					}
				}

				// Status is cleared even when no wiimote was attached.
				Status.clearError();
				Status.clearWarning();
			}

			public void evaluate()
			{
				// m_wm is read once into a local, so the rest of the method keeps one reference
				// even if close clears the field meanwhile; evaluate does not take the lock.
				Wiimote wm			= m_wm;
				if ( wm == null )
				{
					return;
				}

				setBoolState( m_a, wm.WiimoteState.ButtonState.A );
				setBoolState( m_b, wm.WiimoteState.ButtonState.B );
				setBoolState( m_1, wm.WiimoteState.ButtonState.One );
				setBoolState( m_2, wm.WiimoteState.ButtonState.Two );
				setBoolState( m_up, wm.WiimoteState.ButtonState.Up );
				setBoolState( m_down, wm.WiimoteState.ButtonState.Down );
				setBoolState( m_left, wm.WiimoteState.ButtonState.Left );
				setBoolState( m_right, wm.WiimoteState.ButtonState.Right );
				setAxelState( m_x, wm.WiimoteState.AccelState.Values.X );
				// Y is negated before smoothing, unlike X and Z.
				setAxelState( m_y, -wm.WiimoteState.AccelState.Values.Y );
				setAxelState( m_z, wm.WiimoteState.AccelState.Values.Z );
				setBoolState( m_nunchukC, wm.WiimoteState.NunchukState.C );
				setBoolState( m_nunchukZ, wm.WiimoteState.NunchukState.Z );
				setAxelState( m_nunchukX, wm.WiimoteState.NunchukState.AccelState.Values.X );
				setAxelState( m_nunchukY, wm.WiimoteState.NunchukState.AccelState.Values.Y );

				// A battery level below 10 raises a warning once; a level of 10 or more clears it.
				if ( wm.WiimoteState.Battery < 10 )
				{
					if ( !Status.HasWarnings )
					{
						Status.Warning = new SubsystemStatus.Event(
							SubsystemStatus.EventClass.Internal,
							"Low wiimote " + m_index.ToString() + " battery",
							""
						);
					}
				}
				else
				{
					Status.clearWarning();
				}
			}

			private void setBoolState( VariableFormula formula, bool state )
			{
				if ( state )
				{
					// Pressed maps to 100 and released to 0.
					formula.Value		= 100;
				}
				else
				{
					formula.Value		= 0;
				}
			}

			private void setAxelState( VariableFormula formula, float state )
			{
				// Smooths by keeping 80% of the old value and taking 20% of the new one, where
				// (state + 1) * 50 maps -1 to 0, 0 to 50 and 1 to 100. For example, old value 50
				// and state 1.0 give 50*0.8 + 100*0.2 = 60.
				formula.Value			= formula.Value * 0.8 + ( state + 1 ) * 50d * 0.2;
			}



		}

	}
}
