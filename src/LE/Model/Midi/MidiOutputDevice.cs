/*
 * Wraps one NAudio MIDI output port chosen by device index. setup reads the port's name and id,
 * enabling opens the port, disabling closes it, and send forwards raw messages while it is open.
 * Failures are recorded in Status instead of being thrown. Activity is measured by counting sends
 * between refresh calls. Opening and closing happen under a lock, while send works on a local copy
 * of the device reference.
 */
using System;


namespace LE.Model.Midi
{
    public class MidiOutputDevice : MidiDevice
    {
        NAudio.Midi.MidiOut m_device = null;
		private object m_deviceLock = new object();
		private bool m_isEnabled = false;
        private int m_messagesSentCounter = 0;
        private bool m_isActive = false;

        public MidiOutputDevice(int midiDeviceIndex, MidiManager manager) : base(midiDeviceIndex, manager)
        {
        }

        /// <summary>
        /// On failure, name and id stay unset and the error is kept in Status.
        /// </summary>
        public override void setup()
        {
            try
            {
                NAudio.Midi.MidiOutCapabilities capabilities = NAudio.Midi.MidiOut.DeviceInfo(m_midiDeviceIndex);
                m_name = capabilities.ProductName;
                // Product id and name are joined, e.g. id 42 and name "X" give "42X".
                m_id = capabilities.ProductId.ToString() + capabilities.ProductName;
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error initializing midi device", e);
            }
        }

        /// <summary>
        /// Called periodically: the device counts as active if anything was sent since the previous
        /// refresh, and the counter restarts.
        /// </summary>
        public override void refresh()
        {
            m_isActive = m_messagesSentCounter > 0;
            m_messagesSentCounter = 0;
        }

        #region EnableDisable

        public override bool IsConnected
        {
            get
            {
                return m_device != null;
            }
        }

        public override bool IsActive
        {
            get
            {
                // Also true between refreshes as soon as any message has been sent.
                return m_isActive || m_messagesSentCounter > 0;
            }
        }

		public override bool Enabled
		{
			get
			{
				return m_isEnabled;
			}
			set
			{
				// Setting the current value again does nothing and raises no event.
				if(m_isEnabled == value)
				{
					return;
				}

				if(value)
				{
					// If opening fails, Enabled stays false but the change event still fires.
					if(connect())
					{
						m_isEnabled = true;
					}
				}
				else
				{
					disconnect();
					m_isEnabled = false;
				}

				fireEnabledChange();
			}
		}

		#endregion


		public override void send(NAudio.Midi.MidiMessage message)
        {
            // Reading the field once means a concurrent disconnect that sets it to null cannot
            // turn the check-then-send into a null call.
            NAudio.Midi.MidiOut device = m_device;
            if(device != null)
            {
                try
                {
                    device.Send(message.RawData);
                    // A successful send clears any earlier error.
                    Status.clearError();
                    m_messagesSentCounter++;
                }
                catch(Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error sending midi message to " + Name, e);
                }
            }
        }

        public override void remove()
        {
            disconnect();
            Status.clear();
        }

        #region Connection
        /// <summary>
        /// Returns true if the port is already open. On failure it records an error and returns
        /// false, adding a hint when NAudio reports a memory allocation error, and leaves m_device
        /// null.
        /// </summary>
        private bool connect()
        {
            try
            {
                lock(m_deviceLock)
                {
                    if(m_device != null)
                    {
                        return true;
                    }

                    Status.clear();

                    // Opening fails with an MmException, for example when the port cannot be
                    // opened.
                    m_device = new NAudio.Midi.MidiOut(m_midiDeviceIndex);

                    // Events

                    m_device.Reset();

                    return true;
                }
            }
            catch (NAudio.MmException e)
            {
                string initMessage = "Error connecting to midi output device " + Name;
                if(e.Result == NAudio.MmResult.MemoryAllocationError)
                {
                    initMessage += ". Make sure the device isn't used by another application";
                }

                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, initMessage, e);

                return false;
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error connecting to midi output device " + Name, e);
                return false;
            }
        }

        /// <summary>
        /// Clears the field before closing so that send stops using the port, and resets the
        /// activity counters so IsActive becomes false.
        /// </summary>
        private void disconnect()
        {
            try
            {
                lock(m_deviceLock)
                {
                    if(m_device == null)
                    {
                        return;
                    }

                    disconnectEvents();

                    NAudio.Midi.MidiOut device = m_device;
                    m_device = null;
                    m_isActive = false;
                    m_messagesSentCounter = 0;

                    device.Close();

                    Status.clear();
                }
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error disconnecting midi output device " + Name, e);
            }
        }

        private void disconnectEvents()
        {
            if(m_device != null)
            {
            }
        }

        #endregion

        private void m_device_Closed(object sender, EventArgs e)
        {
            if(m_device != null)
            {
                disconnectEvents();
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Device closed", "Looks like it's been un-pluggeg.");
                m_device = null;
            }
        }
    }
}
