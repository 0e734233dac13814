/*
 * Keeps the latest MIDI input state for 16 channels and 128 note or controller numbers, together
 * with up to 32 clocks that carry time code, tempo and beat position, and sends notes and
 * controller changes to every output device. A background thread started by firstInitialization
 * rescans the system's MIDI ports, rebuilds the input and output device lists and refreshes
 * per-channel activity about every three seconds. The evaluation loop is expected to call
 * evaluate, then read values through the expression functions at the end of the file, then call
 * afterEvaluate; this order is what makes note peaks and controller-received pulses last exactly
 * one cycle. Preferences store which devices are enabled and which device owns each clock, while
 * the project file can store the controller values.
 */
using MTPARSERCOMLib;
using NAudio.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace LE.Model.Midi
{
	/// <summary>
	/// Keep tracks of devices and their values per channel (0-15) and note/control number (0-127).
	/// This class manages multiple devices, central control/observation (control, note, cc), timecode (mtc) and beat clocks.
	/// </summary>
	public class MidiManager
	{
		public delegate void DevicesChangedHanlder();
		/// <summary>
		/// Raised by scanForDevices only when a scan added, replaced or removed at least one
		/// device; it runs on whichever thread did the scan, usually the refresh thread.
		/// </summary>
		public event DevicesChangedHanlder DevicesChange;

		public enum MessageType
		{
			notes = 0,
			controls,
		}

		/// <summary>
		/// A single instance of this class is overwritten in place by each incoming note or
		/// controller event, so a reference returned by getLatestMessage keeps changing as new
		/// messages arrive.
		/// </summary>
		public class MessageInfo
		{
			public MessageType type;
			public int channel;
			public int id;
			public int intensity;
		}

		/// <summary>
		/// When true, a clock message arriving without a clock id takes the first free clock.
		/// Loading a "clocks" preference node or calling assignClock sets it to false, and
		/// savePreferences writes the clock table only in that case.
		/// </summary>
		public bool AutomaticClockIdAssignment { get; set; } = true;

		private const string MS_SYNTH_ID = "27Microsoft GS Wavetable Synth";

		private IConsole m_console;
		/// <summary>
		/// Last received controller value per channel and controller number, 0-127; saved to and
		/// loaded from the project file when SaveCCToProjectFile is set.
		/// </summary>
		private byte[,] m_controls = new byte[NB_CHANNELS, NB_NOTES];
		private byte[,] m_notes = new byte[NB_CHANNELS, NB_NOTES];
		/// <summary>
		/// Highest note intensity seen since the last evaluate; evaluate copies it into
		/// m_notesMaxSnapshot and then zeroes it.
		/// </summary>
		private byte[,] m_notesMax = new byte[NB_CHANNELS, NB_NOTES];
		/// <summary>
		/// Peak values from the previous cycle, combined with the current value in getNoteIntensity
		/// so a note that went on and off between two evaluations still reads its peak for one
		/// cycle.
		/// </summary>
		private byte[,] m_notesMaxSnapshot = new byte[NB_CHANNELS, NB_NOTES];
		/// <summary>
		/// Most recent note number with a non-zero intensity per channel, or -1 before any such
		/// note.
		/// </summary>
		private int[] m_latestChannelNoteIndex = new int[NB_CHANNELS];
		/// <summary>
		/// These three arrays form a pipeline: received counts rise on each controller message,
		/// evaluate copies them into the before-evaluate array, and afterEvaluate copies that array
		/// into the acknowledged array. A difference between the second and third marks a
		/// controller as newly received.
		/// </summary>
		private int[,] m_controlsReceiveCounters = new int[NB_CHANNELS, NB_NOTES];
		private int[,] m_controlsReceiveBeforeEvaluateCounters = new int[NB_CHANNELS, NB_NOTES];
		private int[,] m_controlsReceiveCountersAcks = new int[NB_CHANNELS, NB_NOTES];
		/// <summary>
		/// Per-channel activity used by isChannelActive; the counter is bumped by each incoming
		/// note or controller and turned into isActive by the refresh thread.
		/// </summary>
		private ChannelInfo[] m_inputChannelInfos = new ChannelInfo[NB_CHANNELS];
		private ChannelInfo[] m_outputChannelInfos = new ChannelInfo[NB_CHANNELS];
		private MessageInfo m_latestMessageInfo = new MessageInfo();
		/// <summary>
		/// Fixed pool of clocks indexed by id; a clock is free while its source is null.
		/// </summary>
		private ClockInfo[] m_clocks = new ClockInfo[MAX_CLOCKS];
		private List<MidiDevice> m_inputDevices = new List<MidiDevice>();
		private List<MidiDevice> m_outputDevices = new List<MidiDevice>();
		/// <summary>
		/// Inputs work as a blacklist: every input is enabled unless its id is listed here.
		/// </summary>
		private List<string> m_disabledInputDeviceIds = new List<string>();
		/// <summary>
		/// Outputs work as a whitelist: an output is enabled only if its id is listed here.
		/// </summary>
		private List<string> m_enabledOutputDeviceIds = new List<string>();
		private SubsystemStatus m_status = new SubsystemStatus();
		/// <summary>
		/// Volatile so the refresh thread's loop sees the flag that stop sets from another thread.
		/// </summary>
		private volatile bool m_end = false;
		private Thread m_refreshThread;

		public const int NB_CHANNELS = 16;
		public const int NB_NOTES = 128;
		public const int MAX_CLOCKS = 32;

		public MidiManager(IConsole console)
		{
			m_console = console;
			for(int c = 0; c < m_latestChannelNoteIndex.Length; ++c)
			{
				// -1 marks "no note yet"; the note-latest expression adds 1, so it returns 0 until
				// a note arrives.
				m_latestChannelNoteIndex[c] = -1;
			}
			for (int c = 0; c < NB_CHANNELS; ++c)
			{
				m_inputChannelInfos[c] = new ChannelInfo();
			}
			for (int c = 0; c < MAX_CLOCKS; ++c)
			{
				// Each clock's id equals its array index, which is what getClock and FreeClockIds
				// depend on.
				m_clocks[c] = new ClockInfo { id = c };
			}
		}

		public void addDMXUniverses(List<DMXUniverse> universes)
		{
			// Two universes are appended, one driven by notes and one by controllers. Each gets
			// the current list count as its index, so with 3 universes already in the list the new
			// ones get 3 and 4.
			var newUniverse = new MidiDMXUniverse(this, universes.Count, m_console.LockObject, MidiDMXUniverse.MessageType.note);
			// Parenting the universe status to this manager's status makes their errors show under
			// the MIDI subsystem.
			newUniverse.Status.Parent = Status;
			universes.Add(newUniverse);
			newUniverse = new MidiDMXUniverse(this, universes.Count, m_console.LockObject, MidiDMXUniverse.MessageType.cc);
			newUniverse.Status.Parent = Status;
			universes.Add(newUniverse);
		}

		public void savePreferences(XmlNode node)
		{
			var deviceNode = XmlHelpers.createChild(node, "disabledDevices");
			foreach (var id in m_disabledInputDeviceIds)	
			{
				XmlHelpers.setAttribute(XmlHelpers.createChild(deviceNode, "device"), "id", id);
			}

			deviceNode = XmlHelpers.createChild(node, "enabledOutputDevices");
			foreach (var id in m_enabledOutputDeviceIds)
			{
				XmlHelpers.setAttribute(XmlHelpers.createChild(deviceNode, "device"), "id", id);
			}

			// With automatic assignment the clock ids follow device order at run time, so there is
			// nothing to persist.
			if(!AutomaticClockIdAssignment)
			{
				var clocksNode = XmlHelpers.createChild(node, "clocks");
				for (int i = 0; i < m_clocks.Length; ++i)
				{
					// Only clocks that currently have a connected source are written; a clock
					// whose device is absent at save time loses its assignment in the saved
					// preferences.
					if(m_clocks[i].source != null)
					{
						var clockXmlNode = XmlHelpers.createChild(clocksNode, "clock");
						XmlHelpers.setAttribute(clockXmlNode, "id", i);
						XmlHelpers.setAttribute(clockXmlNode, "deviceId", m_clocks[i].source.Id);
					}
				}
			}

		}

		public void save(XmlNode node)
		{
			if(SaveCCToProjectFile)
			{
				var ccNode = XmlHelpers.createChild(node, "CCValues");
				for (int c = 0; c < MidiManager.NB_CHANNELS; ++c)
				{
					// A channel is written only if at least one controller on it is non-zero,
					// which keeps the project file small when few channels are used.
					bool doArrayContainValues = false;
					var a = new byte[MidiManager.NB_NOTES];
					for (int d = 0; d < MidiManager.NB_NOTES; ++d)
					{
						a[d] = m_controls[c, d];
						doArrayContainValues = doArrayContainValues || (a[d] != 0);
					}
					if (doArrayContainValues)
					{
						var e = XmlHelpers.createChild(ccNode, "channel");
						XmlHelpers.setAttribute(e, "id", c);
						XmlHelpers.setChildValue(e, "values", a);
					}
				}
			}
		}

		public void loadPreferences(XmlNode node)
		{
			var deviceNode = XmlHelpers.getOptionalChild(node, "disabledDevices");
			if (deviceNode != null)
			{
				foreach (XmlNode child in deviceNode.ChildNodes)
				{
					// Ids are appended to the blacklist already held, without clearing it first.
					m_disabledInputDeviceIds.Add(XmlHelpers.getMandatoryAttributeAsString(child, "id"));
				}
			}
			deviceNode = XmlHelpers.getOptionalChild(node, "enabledOutputDevices");
			// The whitelist is replaced, so a missing node leaves every output disabled.
			m_enabledOutputDeviceIds.Clear();
			if (deviceNode != null)
			{
				foreach (XmlNode child in deviceNode.ChildNodes)
				{
					m_enabledOutputDeviceIds.Add(XmlHelpers.getMandatoryAttributeAsString(child, "id"));
				}
			}

			var clocksNode = XmlHelpers.getOptionalChild(node, "clocks");
			if (clocksNode != null)
			{
				// The mere presence of a "clocks" node switches to manual assignment, even if it
				// lists no clocks.
				AutomaticClockIdAssignment = false;
				foreach (XmlNode child in clocksNode.ChildNodes)
				{
					int clockId = XmlHelpers.getMandatoryAttributeAsInt(child, "id");
					var deviceId = XmlHelpers.getMandatoryAttributeAsString(child, "deviceId");
					// Out-of-range clock ids are skipped. The stored preferred device id is
					// matched later, when scanForInputDevices finds that device.
					if(clockId >= 0 && clockId < m_clocks.Length)
					{
						m_clocks[clockId].preferredDeviceId = deviceId;
					}
				}
			}
			else
			{
				AutomaticClockIdAssignment = true;
			}
		}

		public void load(XmlNode node)
		{
			var ccNode = XmlHelpers.getOptionalChild(node, "CCValues");
			// Presence of the CC node on load decides whether the values are saved again on the
			// next save.
			SaveCCToProjectFile = ccNode != null;
			if (ccNode != null)
			{
				foreach (XmlNode child in ccNode.ChildNodes)
				{
					if (child.Name == "channel")
					{
						int channel = XmlHelpers.getMandatoryAttributeAsInt(child, "id");
						var values = XmlHelpers.getOptionalChildAsByteArray(child, "values", null);
						if (values != null)
						{
							// At most 128 values are taken; a shorter array leaves the remaining
							// controllers at their current values.
							for (int i = 0; i < values.Length && i < MidiManager.NB_NOTES; ++i)
							{
								m_controls[channel, i] = values[i];
							}
						}
					}
				}
			}
		}

		public bool SaveCCToProjectFile { get; set; } = false;

		public void firstInitialization()
		{
			// Background thread, so it does not keep the process alive if stop is never called.
			m_refreshThread = new Thread(new ThreadStart(refreshThread));
			m_refreshThread.IsBackground = true;
			m_refreshThread.Start();
		}

		public List<MidiDevice> InputDevices
		{
			get
			{
				lock (m_inputDevices)
				{
					// A copy is returned under the lock because scanForDevices swaps the list
					// reference while holding the same lock.
					return new List<MidiDevice>(m_inputDevices);
				}
			}
		}

		public List<MidiDevice> OutputDevices
		{
			get
			{
				lock (m_outputDevices)
				{
					return new List<MidiDevice>(m_outputDevices);
				}
			}
		}

		public int NbOutputDevices
		{
			get
			{
				// Reads the count without taking the lock, so the value can lag a concurrent scan.
				return m_outputDevices.Count;
			}
		}

		public void scanForDevices()
		{
			try
			{
				bool updated = false;
				// Inputs and outputs are each rebuilt under their own list lock: the scan builds a
				// new list, old devices missing from it are removed, then the field is switched to
				// the new list.
				lock (m_inputDevices)
				{
					try
					{
						List<MidiDevice> newDevices;
						scanForInputDevices(out newDevices, ref updated);
						removeDisconnectedDevices(newDevices, m_inputDevices, ref updated);
						// Replacing the reference rather than editing the old list means copies
						// handed out by InputDevices are never changed by a scan.
						m_inputDevices = newDevices;
					}
					catch (Exception ex)
					{
						throw new Exception("midi input error", ex);
					}
				}
				lock (m_outputDevices)
				{
					try
					{
						List<MidiDevice> newDevices;
						scanForOutputDevices(out newDevices, ref updated);
						removeDisconnectedDevices(newDevices, m_outputDevices, ref updated);
						m_outputDevices = newDevices;
					}
					catch (Exception ex)
					{
						throw new Exception("midi output error", ex);
					}
				}

				Status.clearError();
				// The event is raised outside both locks, so handlers can read InputDevices or
				// OutputDevices without deadlocking.
				if (updated && DevicesChange != null)
				{
					DevicesChange();
				}
			}
			catch (Exception ex)
			{
				// Records the error on the status and rethrows; the refresh thread catches it and
				// tries again on its next pass.
				Status.setErrorAndThrow(new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error scanning for midi devices", ex));
			}
		}

		public void sendNote(int channel, int note, int intensity)
		{
			// NAudio numbers MIDI channels from 1, hence channel + 1 for the 0-based channel used
			// here.
			sendMessageToOutputDevices(MidiMessage.StartNote(note, intensity, channel + 1));
			// A zero intensity is also sent as an explicit note-off after the zero-velocity
			// note-on.
			if (intensity == 0)
			{
				sendMessageToOutputDevices(MidiMessage.StopNote(note, intensity, channel + 1));
			}
		}

		public void sendCC(int channel, int action, int intensity)
		{
			sendMessageToOutputDevices(MidiMessage.ChangeControl(action, intensity, channel + 1));
		}

		private void sendMessageToOutputDevices(MidiMessage message)
		{
			// Sends to every device in the list; enabling or disabling is left to each device
			// object.
			foreach (var device in m_outputDevices)
			{
				device.send(message);
			}
		}

		private void scanForInputDevices(out List<MidiDevice> devices, ref bool updated)
		{
			devices = new List<MidiDevice>();
			// Devices are found by system index, and an Id read after setup decides whether an
			// object from the previous scan can be kept.
			int n = MidiIn.NumberOfDevices;
			for (int c = 0; c < n; ++c)
			{
				var newDevice = new MidiInputDevice(c, this);
				newDevice.Status.Parent = Status;
				// setup runs for every index, including those where an existing device is then
				// kept and the fresh object is not added.
				newDevice.setup();
				var device = m_inputDevices.Find(x => x.Id == newDevice.Id);
				
				// A device with errors is removed and replaced by the fresh object. Its Id is
				// still in the new list, so removeDisconnectedDevices does not remove it again.
				if (device != null && device.Status.HasErrors)
				{
					removeDevice(device);
					device = null;
					updated = true;
				}
				if(device == null)
				{
					devices.Add(newDevice);
					// A new input starts enabled unless its id is on the blacklist, and it is
					// subscribed so later toggles update that list.
					newDevice.Enabled = isDeviceNeedsToBeEnabledBlacklist(newDevice.Id, m_disabledInputDeviceIds);
					newDevice.EnabledChange += intputDevice_EnabledChange;

					// Reattaches a device to the first free clock that names it as preferred,
					// either from loaded preferences or from an earlier connection that
					// removeDevice cleared without forgetting the preferred id.
					ClockInfo clock = m_clocks.FirstOrDefault(ci => ci.source == null && ci.preferredDeviceId == newDevice.Id);
					if(clock != null)
					{
						clock.setSource(newDevice);
						newDevice.ClockId = clock.id;
					}

					updated = true;
				}
				else
				{
					devices.Add(device);
				}
			}
		}

		private void scanForOutputDevices(out List<MidiDevice> devices, ref bool updated)
		{
			devices = new List<MidiDevice>();
			int n = MidiOut.NumberOfDevices;
			for (int c = 0; c < n; ++c)
			{
				var newDevice = new MidiOutputDevice(c, this);
				newDevice.Status.Parent = Status;
				newDevice.setup();
				var device = m_outputDevices.Find(x => x.Id == newDevice.Id);

				if (device != null && device.Status.HasErrors)
				{
					removeDevice(device);
					device = null;
					updated = true;
				}
				if (device == null)
				{
					devices.Add(newDevice);
					// A new output starts enabled only if its id is on the whitelist.
					newDevice.Enabled = isDeviceNeedsToBeEnabledWhitelist(newDevice.Id, m_enabledOutputDeviceIds);
					newDevice.EnabledChange += outputDevice_EnabledChange;
					updated = true;
				}
				else
				{
					devices.Add(device);
				}
			}
		}
		
		private void intputDevice_EnabledChange(MidiDevice device)
		{
			handleEnabledChangeEventBlacklist(device, m_disabledInputDeviceIds);
		}

		private void outputDevice_EnabledChange(MidiDevice device)
		{
			handleEnabledChangeEventWhitelist(device, m_enabledOutputDeviceIds);
		}

		private void handleEnabledChangeEventBlacklist(MidiDevice device, List<string> disabledIds)
		{
			lock (disabledIds)
			{
				// Enabling removes the id from the blacklist and disabling adds it once, so the
				// list never holds duplicates.
				if (device.Enabled)
				{
					if (disabledIds.Contains(device.Id))
					{
						disabledIds.Remove(device.Id);
						return;
					}
				}
				else
				{
					if (!disabledIds.Contains(device.Id))
					{
						disabledIds.Add(device.Id);
					}
				}
			}
		}

		/// <summary>
		/// Locks the list because enable toggles can update it from another thread while a scan
		/// reads it.
		/// </summary>
		private bool isDeviceNeedsToBeEnabledBlacklist(string id, List<string> disabledDeviceIds)
		{
			lock (disabledDeviceIds)
			{
				return !disabledDeviceIds.Contains(id);
			}
		}

		/// <summary>
		/// Mirror of the blacklist handler: enabling adds the id once and disabling removes it.
		/// </summary>
		private void handleEnabledChangeEventWhitelist(MidiDevice device, List<string> enabledIds)
		{
			lock (enabledIds)
			{

				if (device.Enabled)
				{
					if (!enabledIds.Contains(device.Id))
					{
						enabledIds.Add(device.Id);
					}
				}
				else
				{
					if (enabledIds.Contains(device.Id))
					{
						enabledIds.Remove(device.Id);
					}
				}
			}
		}
		
		private bool isDeviceNeedsToBeEnabledWhitelist(string id, List<string> enabledDeviceIds)
		{
			lock (enabledDeviceIds)
			{
				return enabledDeviceIds.Contains(id);
			}
		}

		private void removeDisconnectedDevices(List<MidiDevice> connectedDevices, List<MidiDevice> oldDevices, ref bool updated)
		{
			// Any old device whose Id is absent from the freshly scanned list is treated as
			// disconnected.
			foreach (var device in oldDevices)
			{
				if (connectedDevices.Find(x => x.Id == device.Id) == null)
				{
					removeDevice(device);
					updated = true;
				}
			}
		}

		private void removeDevice(MidiDevice device)
		{
			// Both handlers are removed because the same method serves inputs and outputs;
			// removing a handler that was never added does nothing in C#.
			device.EnabledChange -= intputDevice_EnabledChange;
			device.EnabledChange -= outputDevice_EnabledChange;
			device.remove();

			if(device.ClockId != -1)
			{
				// Only the source is cleared, not the preferred id, so the same device gets its
				// clock back when it reconnects.
				getClock(device.ClockId)?.clearSource();
			}
		}

		/// <summary>
		/// Return true if we've received events on this channel since last evaluation.
		/// </summary>
		public bool isChannelActive(int channel)
		{
			if (channel < 0 || channel >= MidiManager.NB_CHANNELS)
			{
				throw new Exception("Bad MIDI channel");
			}
			// isActive reflects the previous refresh period of about three seconds, and the live
			// counter covers events since then, so a channel reads active from its first event
			// onward.
			return m_inputChannelInfos[channel].isActive || m_inputChannelInfos[channel].activityCounter > 0;
		}

		/// <summary>
		/// Get the raw intensity (0-127) of a note, including the highest intensity received since the last evaluation.
		/// </summary>
		public int getNoteIntensity(int channel, int note)
		{
			if (channel < 0 || note < 0 || channel >= MidiManager.NB_CHANNELS || note >= MidiManager.NB_NOTES)
			{
				return 0;
			}
			// Example: a note goes on at 100 and off at 0 before evaluate; m_notes is 0 but the
			// snapshot holds 100, so 100 is returned until the following evaluate copies a peak of
			// 0.
			return Math.Max(m_notes[channel, note], m_notesMaxSnapshot[channel, note]);
		}

		public int getLatestChannelNote(int channel)
		{
			if (channel < 0 || channel >= NB_CHANNELS)
			{
				return 0;
			}

			// Returns -1 for a channel that has not yet had a non-zero note, but 0 for an
			// out-of-range channel.
			return m_latestChannelNoteIndex[channel];
		}

		public MessageInfo getLatestMessage()
		{
			// Returns the shared instance itself, not a copy.
			return m_latestMessageInfo;
		}

		public void evaluate()
		{
			// Both copies cover 16 × 128 = 2048 bytes, since BlockCopy counts bytes and the arrays
			// hold bytes.
			Buffer.BlockCopy(m_notesMax, 0, m_notesMaxSnapshot, 0, sizeof(byte) * NB_NOTES * NB_CHANNELS);
			// Clearing after the copy starts the next cycle's peak tracking from zero.
			Array.Clear(m_notesMax, 0, sizeof(byte) * NB_NOTES * NB_CHANNELS);

			//copy current state of received event counters so that we can track it until next evaluation.
			Buffer.BlockCopy(m_controlsReceiveCounters, 0, m_controlsReceiveBeforeEvaluateCounters, 0, sizeof(int) * NB_NOTES * NB_CHANNELS);
		}

		/// <summary>
		/// For int arrays the byte count is 4 × 128 × 16 = 8192. After this copy
		/// hasNewControlBeenReceived returns false until a later evaluate sees more messages.
		/// </summary>
		public void afterEvaluate()
		{
			//Now we've fully compared the latest bits of informations against what we had at the last evaluation
			//We can acknowledge them until next evaluation.
			Buffer.BlockCopy(m_controlsReceiveBeforeEvaluateCounters, 0, m_controlsReceiveCountersAcks, 0, sizeof(int) * NB_NOTES * NB_CHANNELS);
		}

		public void setNoteIntensity(int channel, byte note, byte intensity)
		{
			if (channel < 0 || note < 0 || channel >= MidiManager.NB_CHANNELS || note >= MidiManager.NB_NOTES)
			{
				return;
			}

			// The current value is always overwritten, including with 0 for a note-off.
			m_notes[channel, note] = intensity;

			//Keep tracks of the max intensity of the note received since last evaluate.
			if (intensity > m_notesMax[channel, note])
			{
				m_notesMax[channel, note] = intensity;
			}

			// Note-offs count as activity too.
			++m_inputChannelInfos[channel].activityCounter;

			if (intensity > 0)
			{
				m_latestChannelNoteIndex[channel] = note;
			}

			setLatestMessageInfo(MessageType.notes, channel, note, intensity);
		}

		public void onAllNotesOff(int channel)
		{
			if (channel < 0 || channel >= MidiManager.NB_CHANNELS)
			{
				return;
			}
			for(int c = 0; c < NB_NOTES; ++c)
			{
				m_notes[channel, c] = 0;
			}
			++m_inputChannelInfos[channel].activityCounter;
			// Recorded as controller 123, the standard MIDI All Notes Off number. Note peaks in
			// m_notesMax are not cleared, so an earlier peak still shows for one cycle.
			setLatestMessageInfo(MessageType.controls, channel, 123, 0);
		}

		public void onAllControlsOff(int channel)
		{
			if (channel < 0 || channel >= MidiManager.NB_CHANNELS)
			{
				return;
			}
			for (int c = 0; c < NB_NOTES; ++c)
			{
				m_controls[channel, c] = 0;
			}
			++m_inputChannelInfos[channel].activityCounter;
			// Recorded as controller 121, the standard MIDI Reset All Controllers number; the
			// received counters are not bumped, so no controller-received pulse fires.
			setLatestMessageInfo(MessageType.controls, channel, 121, 0);
		}

		public void setControlIntensity(int channel, int action, byte intensity)
		{
			if (channel < 0 || action < 0 || channel >= MidiManager.NB_CHANNELS || action >= MidiManager.NB_NOTES)
			{
				return;
			}

			m_controls[channel, action] = intensity;
			// Counts every message, even one repeating the same value, so a controller resent at
			// an unchanged value still pulses.
			++m_controlsReceiveCounters[channel, action];

			++m_inputChannelInfos[channel].activityCounter;

			setLatestMessageInfo(MessageType.controls, channel, action, intensity);
		}

		public int getControlIntensity(int channel, int action)
		{
			if (channel < 0 || action < 0 || channel >= MidiManager.NB_CHANNELS || action >= MidiManager.NB_NOTES)
			{
				return 0;
			}
			return m_controls[channel, action];
		}

		public bool hasNewControlBeenReceived(int channel, int action)
		{
			if (channel < 0 || action < 0 || channel >= MidiManager.NB_CHANNELS || action >= MidiManager.NB_NOTES)
			{
				return false;
			}
			// Example: counters stand at 5 and acks at 5; two messages raise the counter to 7;
			// evaluate copies 7, so this returns true until afterEvaluate sets the acks to 7.
			return m_controlsReceiveBeforeEvaluateCounters[channel, action] != m_controlsReceiveCountersAcks[channel, action];
		}

		public void setTimeCode(long timeMs, int clockId, MidiInputDevice source)
		{
			// Can claim a free clock for the source as a side effect when the id is -1 and
			// automatic assignment is on.
			var clock = getOrCreateClock(clockId, source);
			if(clock == null)
			{
				return;
			}
			// The casts force a reference comparison, so a clock owned by another device ignores
			// this device's messages, while a clock with no source accepts any sender.
			if(clock.source != null && (object)source != (object)clock.source)
			{
				return; //ignore the message
			}
			clock.timeMs = timeMs;
			// The update counter also rises on time code, so readers of getBPMUpdateCounter see
			// any clock update, not only tempo changes.
			++clock.bpmUpdateCounter;
		}

		public IEnumerable<int> FreeClockIds
		{
			get
			{
				// Evaluated lazily, so the result reflects clock ownership at the time it is
				// enumerated.
				return m_clocks.Where(c => c.source == null).Select(c => c.id);
			}
		}

		private ClockInfo getClock(int id)
		{
			if (id < 0 || id >= m_clocks.Length)
			{
				return null;
			}
			return m_clocks[id];
		}

		public void assignClock(int clockId, MidiInputDevice source)
		{
			// The device's previous clock is freed and its preferred id cleared, so a rescan will
			// not reattach it there.
			if (source.ClockId != -1)
			{
				getClock(source.ClockId)?.clearSource(true);
			}
			var clock = getClock(clockId);
			if (clock != null)
			{
				// A device that already held the target clock is told it has none, but its old
				// clock's preferred id is overwritten by setSource below.
				if(clock.source != null)
				{
					clock.source.ClockId = -1;
				}
				source.ClockId = clockId;
				clock.setSource(source);
			}
			else
			{
				source.ClockId = -1;
			}

			// Any manual assignment, even one with an invalid id, turns automatic assignment off.
			AutomaticClockIdAssignment = false;
		}

		private ClockInfo getOrCreateClock(int clockId, MidiInputDevice source)
		{
			// Locking the clock array keeps two devices from claiming the same free clock at once.
			if (clockId == -1 && AutomaticClockIdAssignment)
			{
				lock(m_clocks)
				{
					/**
					 * Assign the first free clock we find starting from the device's index in the device list.
					 * This technique allow the user to assign a device of their choice to a given clock id by changing the order of the device in the list (by changing their name in the MIDI system).
					 */
					int deviceIndex = m_inputDevices.IndexOf(source);
					// A device not in the current list starts the search from clock 0.
					if (deviceIndex == -1)
					{
						deviceIndex = 0;
					}
					// Example: the device is at index 2, clock 2 is taken and clock 3 is free, so
					// it gets 3; clocks 0 and 1 are never tried even if free, and index 32 or
					// above finds nothing.
					for (int i = deviceIndex; i < MAX_CLOCKS; ++i)
					{
						if (m_clocks[i].source == null)
						{
							clockId = i;
							source.ClockId = i;
							m_clocks[i].setSource(source);
							break;
						}
					}
				}
			}

			// Also reached with -1 when no free clock was found or when automatic assignment is
			// off, so such messages are dropped.
			if (clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return null;    //no more free clock
			}

			return m_clocks[clockId];
		}

		public void setBPM(int bpm, int clockId, MidiInputDevice source)
		{
			var clock = getOrCreateClock(clockId, source);
			if (clock == null)
			{
				return;
			}

			if (clock.source != null && (object)source != (object)clock.source)
			{
				return; //ignore the message
			}
			clock.bpm = bpm;
			// Tempo updates use the same counter as time code.
			++clock.bpmUpdateCounter;
		}

		public void setBeatPosition(double position, int clockId)
		{
			if (clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return;
			}

			// Unlike time code and tempo, beat position has no source check and never assigns a
			// clock.
			m_clocks[clockId].beatPosition = position;
		}

		public double getTimeCodeSeconds(int clockId)
		{
			if(clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return 0;
			}

			// Stored in milliseconds; for example 90500 ms reads back as 90.5 seconds.
			return m_clocks[clockId].timeMs/1000.0;
		}

		public int getBPM(int clockId)
		{
			if (clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return 0;
			}

			return m_clocks[clockId].bpm;
		}

		public int getBPMUpdateCounter(int clockId)
		{
			if (clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return 0;
			}

			return m_clocks[clockId].bpmUpdateCounter;
		}

		public double getClockBeatPosition(int clockId)
		{
			if(clockId < 0 || clockId >= MAX_CLOCKS)
			{
				return 0;
			}

			return m_clocks[clockId].beatPosition;
		}

		public IMTFunction newGetMidiNoteFunction()
		{
			return new GetMidiNoteFunction(this);
		}

		public IMTFunction newGetMidiNoteRawFunction()
		{
			return new GetMidiNoteRawFunction(this);
		}

		public IMTFunction newGetLatestChannelMidiNoteFunction()
		{
			return new GetLatestChannelMidiNoteFunction(this);
		}

		public IMTFunction newGetLatestChannelHavingReceivedNoteFunction()
		{
			return new GetLatestChannelHavingReceivedNoteFunction(this);
		}

		public IMTFunction newGetControlFunction()
		{
			return new GetMidiControlFunction(this);
		}

		public IMTFunction newGetControlRawFunction()
		{
			return new GetMidiControlRawFunction(this);
		}

		public IMTFunction newGetMidiTimeCodeFunction()
		{
			return new GetMidiTimeCodeFunction(this);
		}

		public IMTFunction newGetMIDIControlReceivedFunction()
		{
			return new GetMIDIControlReceivedFunction(this);
		}

		public IMTFunction newGetMidiBPMFunction()
		{
			return new GetMidiBPMFunction(this);
		}

		public IMTFunction newGetMidiBeatFunction()
		{
			return new GetMidiBeatFunction(this);
		}

		public IMTFunction newGetMidiBeatSawtooth()
		{
			return new GetMidiClockSawtoothFunction(this);
		}

		public SubsystemStatus Status
		{
			get
			{
				return m_status;
			}
		}

		public bool IsConnected
		{
			get
			{
				// Connected means at least one input or output device reports a connection.
				if (m_inputDevices.Find(x => x.IsConnected) == null && m_outputDevices.Find(x => x.IsConnected) == null)
				{
					return false;
				}

				return true;
			}
		}

		public void stop()
		{
			m_end = true;
			// The refresh thread may be in its 3-second sleep, so the join waits up to 5 seconds
			// for it to finish its pass.
			m_refreshThread?.Join(5000);
			
			// Devices are removed on a separate thread so that a hung driver call cannot block
			// shutdown for more than the 5-second join below; exceptions are swallowed.
			Thread stopThread = new Thread(new ThreadStart(() =>
			{
				try
				{
					foreach (var device in m_inputDevices)
					{
						device.remove();
					}
					foreach (var device in m_outputDevices)
					{
						device.remove();
					}
				}
				catch { }
			}));
			// Background, so an unfinished removal does not keep the process alive.
			stopThread.IsBackground = true;
			stopThread.Name = "Stop midi";
			stopThread.Start();
			stopThread.Join(5000);
			if(stopThread.IsAlive)
			{
				// Thread.Abort is not supported on .NET 10: the stop thread is a background thread
			}
		}

		private void setLatestMessageInfo(MessageType type, int channel, int id, int intensity)
		{
			// The four fields are written one by one without a lock, so a reader on another thread
			// can see a mix of two messages.
			m_latestMessageInfo.type = type;
			m_latestMessageInfo.channel = channel;
			m_latestMessageInfo.id = id;
			m_latestMessageInfo.intensity = intensity;
		}

		private MidiDevice getDeviceById(string id, List<MidiDevice> devices)
		{
			foreach (var device in devices)
			{
				if (device.Id == id)
				{
					return device;
				}
			}
			return null;
		}

		private void refreshThread()
		{
			try
			{
				// Each pass rescans devices, rolls channel activity over, sleeps 3 seconds, then
				// lets every device refresh; the sleep sets the window used by isChannelActive.
				while (!m_end)
				{
					try
					{
						scanForDevices();
					}
					catch (Exception)
					{
						// Scan errors are already recorded on Status; the loop leaves early only
						// when stop was requested.
						if(m_end)
						{
							break;
						}
					}

					// Rolled over just before the sleep, so the activity seen in each roughly
					// 3-second window becomes isActive for the next one.
					refreshChannelInfos();
					Thread.Sleep(3000);

					try
					{
						// Refresh failures are ignored so one faulty device does not stop the
						// loop.
						refreshDevices();
					}
					catch (Exception)
					{
					}
				}
			}
			catch (ThreadAbortException)
			{
			}
		}

		private void refreshDevices()
		{
			lock (m_inputDevices)
			{
				foreach (var device in m_inputDevices)
				{
					device.refresh();
				}
			}
			lock (m_outputDevices)
			{
				foreach (var device in m_outputDevices)
				{
					device.refresh();
				}
			}
		}

		private void refreshChannelInfos()
		{
			for(int c = 0; c < NB_CHANNELS; ++c)
			{
				// A channel with any event during the last period becomes active for the next
				// period, and the counter restarts from zero.
				m_inputChannelInfos[c].isActive = m_inputChannelInfos[c].activityCounter > 0;
				m_inputChannelInfos[c].activityCounter = 0;
			}
		}

		class ChannelInfo
		{
			public int activityCounter = 0;
			public bool isActive = false;
		}

		/// <summary>
		/// Holds one clock's latest time code, tempo and beat position plus the device that owns
		/// it.
		/// </summary>
		class ClockInfo
		{
			public int id;
			public int bpm = 0;
			/// <summary>
			/// Incremented on each time code or tempo message, never reset, so a change between
			/// reads shows that new data arrived.
			/// </summary>
			public int bpmUpdateCounter = 0;
			public double beatPosition = 0;
			public long timeMs = 0;
			public MidiDevice source = null;
			/// <summary>
			/// Survives clearSource() with no argument, which is how a reconnecting device gets
			/// back its clock.
			/// </summary>
			public string preferredDeviceId = "";
			
			public void setSource(MidiDevice source)
			{
				this.source = source;
				// Setting a source also records its id as preferred, so a later disconnect and
				// reconnect restores the same clock.
				preferredDeviceId = source?.Id ?? "";
			}

			public void clearSource(bool clearPreferred = false)
			{
				source = null;
				// Only assignClock passes true, making the clock forget the device entirely.
				if(clearPreferred) preferredDeviceId = "";
			}
		}

		private class GetMidiNoteFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiNoteFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate2(double channel, double note)
			{
				// Expression arguments are 1-based and converted to the manager's 0-based indexes;
				// the 0-127 raw value is rescaled to 0-100 through Constants.scale.
				return Constants.scale(m_manager.getNoteIntensity((int)channel - 1, (int)note - 1), 0, 127, 0, 100);
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the intensity of a MIDI note (1-128) for the specified channel (1-16)";
			}
			public string getHelpString()
			{
				return "midi.note(channel, note)";
			}
			public int getNbArgs()
			{
				return 2;
			}
			public string getSymbol()
			{
				return "midi.note";
			}
		}

		private class GetMidiNoteRawFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiNoteRawFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate2(double channel, double note)
			{
				// Same lookup as midi.note but returns the 0-127 value unscaled; out-of-range
				// arguments give 0.
				return m_manager.getNoteIntensity((int)channel - 1, (int)note - 1);
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the raw intensity (0-127) of a MIDI note (1-128) for the specified channel (1-16). Raw means not scaled in percent.";
			}
			public string getHelpString()
			{
				return "midi.noteRaw(channel, note)";
			}
			public int getNbArgs()
			{
				return 2;
			}
			public string getSymbol()
			{
				return "midi.noteraw";
			}
		}

		private class GetLatestChannelMidiNoteFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetLatestChannelMidiNoteFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double channel)
			{
				// Adding 1 turns the 0-based note into 1-128; a channel with no note yet gives -1
				// + 1 = 0.
				return m_manager.getLatestChannelNote((int)channel - 1)+1;
			}
			public double evaluate2(double channel, double note)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the index (1-128) of the latest received MIDI note on the specified channel (1-16). Optionally, specify the range of notes you're tracking.";
			}
			public string getHelpString()
			{
				return "midi.note.latest(channel, [firstNoteIndex], [lastNoteIndex])";
			}
			public int getNbArgs()
			{
				return 1;
			}
			public string getSymbol()
			{
				return "midi.note.latest";
			}
		}

		private class GetLatestChannelHavingReceivedNoteFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetLatestChannelHavingReceivedNoteFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double channel)
			{
				return m_manager.getLatestChannelNote((int)channel - 1) + 1;
			}
			public double evaluate2(double arg, double arg2)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double firstChannel, double lastChannel, double note)
			{
				// Channels are scanned in order and the first one with the note above zero wins.
				// Example: firstChannel 1, lastChannel 4, note 60 held on channels 3 and 4 returns
				// 3; none held returns 0.
				for(int c = (int)firstChannel; c <= (int)lastChannel; ++c)
				{
					if(m_manager.getNoteIntensity(c - 1, (int)note - 1) > 0)
					{
						return c;
					}
				}
				return 0;
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Return the channel index when the specified note is active. If no channel has the note active, return 0.";
			}
			public string getHelpString()
			{
				return "__midi.channelwithactivenote(firstChannel, lastChannel, noteIndex)";
			}
			public int getNbArgs()
			{
				return 3;
			}
			public string getSymbol()
			{
				return "__midi.channelwithactivenote";
			}
		}

		private class GetMidiControlFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiControlFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double channel)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate2(double channel, double action)
			{
				// Controller numbers are 1-based in expressions, so midi.control(1, 8) reads
				// channel 0, controller 7.
				return Constants.scale(m_manager.getControlIntensity((int)channel - 1, (int)action - 1), 0, 127, 0, 100);
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the intensity of a control (1-128) for the specified channel (1-16)";
			}
			public string getHelpString()
			{
				return "midi.control(channel, control)";
			}
			public int getNbArgs()
			{
				return 2;
			}
			public string getSymbol()
			{
				return "midi.control";
			}
		}

		private class GetMidiControlRawFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiControlRawFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double channel)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate2(double channel, double action)
			{
				return m_manager.getControlIntensity((int)channel - 1, (int)action - 1);
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the raw intensity (0-127) of a control (1-128) for the specified channel (1-16). Raw means not scaled in percent.";
			}
			public string getHelpString()
			{
				return "midi.controlRaw(channel, control)";
			}
			public int getNbArgs()
			{
				return 2;
			}
			public string getSymbol()
			{
				return "midi.controlraw";
			}
		}

		public class GetMIDIControlReceivedFunction : IMTFunction
		{
			MidiManager m_manager;
			public int isConstant()
			{
				return 0;
			}

			public GetMIDIControlReceivedFunction(MidiManager manager)
			{
				m_manager = manager;
			}

			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double channel, double action)
			{
				// Returns 100 only between evaluate and afterEvaluate in a cycle where new
				// messages were counted, which gives the one-cycle pulse.
				return m_manager.hasNewControlBeenReceived((int)channel - 1, (int)action - 1) ? 100 : 0;
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Pulse when a MIDI control (1-128) message has been received on the specified channel (1-16).";
			}

			public string getHelpString()
			{
				return "midi.control.onReceived(channel, control)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "midi.control.onreceived";
			}
		}

		private class GetMidiTimeCodeFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiTimeCodeFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				// Clock ids in expressions start at 1, so midi.clock.time(1) reads clock 0.
				return m_manager.getTimeCodeSeconds((int)arg - 1);
			}
			public double evaluate2(double channel, double note)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the time code (MTC) in seconds for the specified clock.";
			}
			public string getHelpString()
			{
				return "midi.clock.time(clockId)";
			}
			public int getNbArgs()
			{
				return 1;
			}
			public string getSymbol()
			{
				return "midi.clock.time";
			}
		}

		private class GetMidiBPMFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiBPMFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				// Returns 0 for an invalid clock id or a clock that has not received a tempo.
				return m_manager.getBPM((int)arg - 1);
			}
			public double evaluate2(double channel, double note)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Get the detected beats per minute for the specified clock.";
			}
			public string getHelpString()
			{
				return "midi.clock.bpm(clockId)";
			}
			public int getNbArgs()
			{
				return 1;
			}
			public string getSymbol()
			{
				return "midi.clock.bpm";
			}
		}

		private class GetMidiBeatFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiBeatFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				// Pulses 100 only when the stored beat position equals exactly 1.0, and 0 for
				// every other value.
				return m_manager.getClockBeatPosition((int)arg - 1) == 1.0 ? 100 : 0;
			}
			public double evaluate2(double channel, double note)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Pulse in sync with the beats for the specified clock.";
			}
			public string getHelpString()
			{
				return "__midi.clock.beat(clockId)";
			}
			public int getNbArgs()
			{
				return 1;
			}
			public string getSymbol()
			{
				return "__midi.clock.beat";
			}
		}

		private class GetMidiClockSawtoothFunction : IMTFunction
		{
			private MidiManager m_manager;
			public GetMidiClockSawtoothFunction(MidiManager manager)
			{
				m_manager = manager;
			}
			public int isConstant()
			{
				return 0;
			}
			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate1(double arg)
			{
				// Scales the stored beat position by 100; for example a position of 0.25 gives 25.
				return m_manager.getClockBeatPosition((int)arg - 1) * 100;
			}
			public double evaluate2(double channel, double note)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}
			public string getDescription()
			{
				return "Generate a sawtooth wave in sync with the clock's beat.";
			}
			public string getHelpString()
			{
				return "midi.clock.sawtooth(clockId)";
			}
			public int getNbArgs()
			{
				return 1;
			}
			public string getSymbol()
			{
				return "midi.clock.sawtooth";
			}
		}
	}
}
