/*
 * Owns eight SoundAnalyser slots and binds each one to a recorder. In waveIn mode, devices fill
 * slots in enumeration order, optionally followed by one loopback slot; in ASIO mode, sorted
 * channels of one shared ASIO recorder fill the slots; the music player recorder always takes the
 * last slot. Slots left over are stopped and emptied, and doing so also forgets the music player
 * recorder. setup must run first, because every other method indexes m_soundAnalysers directly. It
 * also maps user indexes to slots, swapping formula lists when a user index changes, persists
 * settings to XML and exposes the music.volume formula function.
 */
using LE2;
using LE2.Model.Sound;
using LE.Model;
using LE.Model.Sound;
using MTPARSERCOMLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LE2.Model.Sound
{
	public class SoundAnalyserManager
	{
		const int MAX_SOUND_ANALYSERS = 8;
		/// <summary>
		/// Parser function music.volume(soundCardIndex, volumePercent); only the two-argument form
		/// acts. The card index is 1-based in formulas and is shifted to 0-based before reaching
		/// changeVolume.
		/// </summary>
		public class ChangeVolumeFunction : IMTFunction
		{
			SoundAnalyserManager m_manager;
			public int isConstant()
			{
				return 0;
			}
			public ChangeVolumeFunction(SoundAnalyserManager manager)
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
				return 0;
			}

			public double evaluate2(double soundCardIndex, double volume)
			{
				// A non-finite volume changes nothing and the function evaluates to 0; otherwise
				// it evaluates to the volume it applied.
				if (double.IsInfinity(volume) || double.IsNaN(volume))
					return 0;

				m_manager.changeVolume((int)(soundCardIndex - 1), volume);
				return volume;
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
				return string.Format("Change the volume of the sound card index (1 to {0}) from 0% (muted) to 100% (maximum).", SoundAnalyserManager.MAX_SOUND_ANALYSERS);
			}
			public string getHelpString()
			{
				return "music.volume(soundCardIndex, volumePercent)";
			}
			public int getNbArgs()
			{
				return 2;
			}
			public string getSymbol()
			{
				return "music.volume";
			}
		}
		bool m_useLoopback;
		/// <summary>
		/// Maps a user index to a device slot; it stays the identity until analyser_UserIndexChange
		/// rewrites entries.
		/// </summary>
		int[] m_userIndexToDeviceIndexMap;
		SubsystemStatus m_status = new SubsystemStatus();
		/// <summary>
		/// Flat list of every analyser's formulas, filled in createAnalyser and exposed through
		/// Formulas.
		/// </summary>
		List<IFormula> m_formulas = new List<IFormula>();
		/// <summary>
		/// Slot i holds device index i; it is empty until setup adds MAX_SOUND_ANALYSERS entries.
		/// </summary>
		public List<SoundAnalyser> m_soundAnalysers = new List<SoundAnalyser>();
		List<NAudio.Wave.WaveInCapabilities> m_devices = new List<NAudio.Wave.WaveInCapabilities>();
		/// <summary>
		/// A single ASIO recorder shared by all ASIO slots, each slot reading a different channel.
		/// </summary>
		ASIORecorder m_asioRecorder = new ASIORecorder();

		/// <summary>
		/// Selected ASIO channel numbers, kept sorted by connectASIO.
		/// </summary>
		List<int> m_asioChannels = new List<int>();
		public enum InputTypeEnum
		{
			waveIn,
			asio
		};

		InputTypeEnum m_inputType;

		Recorder m_musicPlayerRecorder;
		// Constructor
		public SoundAnalyserManager()
		{
			// This array binds a given vector index to a given device index. By default, it is straightforward identity function.
			m_userIndexToDeviceIndexMap = new int[MAX_SOUND_ANALYSERS];
			for (int i = 0; i < MAX_SOUND_ANALYSERS; i++)
				m_userIndexToDeviceIndexMap[i] = i;
		}

		/// <summary>
		/// The getter reads only the first analyser and throws before setup; the setter clamps the
		/// value and writes it to every analyser, so all of them stay equal.
		/// </summary>
		public double AutoGainUpDelaySeconds
		{
			get
			{
				return m_soundAnalysers.First().AutoGainUpDelaySeconds;
			}
			set
			{
				// Restrain the value, just to avoid inadvertant typos (e.g. 7 instead of 0.7) because when the delay is too fast, there is a feedback with the sounds equalization process
				value = Constants.restrainValue(value, 0.1, 9999);

				foreach (var analyser in m_soundAnalysers)
					analyser.AutoGainUpDelaySeconds = value;
			}
		}

		/// <summary>
		/// Creates every slot empty, not running and without a recorder.
		/// </summary>
		public void setup()
		{
			for (int i = 0; i < MAX_SOUND_ANALYSERS; i++)
				createAnalyser(i, "Empty", false, null, 0);
		}

		public void firstInitialization()
        {
			refreshDevices();
        }

		/// <summary>
		/// In ASIO mode, reconnects with the stored channel list; connectASIO records its own
		/// errors in Status.
		/// </summary>
		public void refreshDevices()
        {
            try
            {
				if (m_inputType == InputTypeEnum.waveIn)
					refreshWaveInDevices();
				else
					connectASIO(m_asioChannels);

				Status.clearError();
			}
            catch (Exception e)
            {
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error refreshing music devices", e);
            }			
		}

		public bool UseLoopback
		{
			get
			{
				return m_useLoopback;
			}
			set
			{
				// Only a real change triggers a refresh; in ASIO mode the flag is just stored and
				// takes effect on the next waveIn refresh.
				if (m_useLoopback == value)
					return;
				m_useLoopback = value;

				if (InputType == InputTypeEnum.waveIn)
					refreshDevices();
			}
		}

		public Recorder MusicPlayerRecorder
		{
			get
			{
				return m_musicPlayerRecorder;
			}
			set
			{
				// The order matters: refreshDevices ends in stopAnalysersFromIndex, which nulls
				// m_musicPlayerRecorder, so the new value is assigned only afterwards and then
				// plugged into the last slot.
				if (m_musicPlayerRecorder != value)
				{
					refreshDevices();
					m_musicPlayerRecorder = value;
					connectMusicPlayer();
				}
			}
		}

		/// <summary>
		/// Unlike connectWaveIn, it rebuilds a slot only when the device name differs or the slot
		/// is not running, so running devices are not restarted. Example: with three devices and
		/// loopback on, slots 0 to 2 are waveIn, slot 3 is loopback and slots 4 to 7 are emptied;
		/// with eight devices, no loopback slot is left.
		/// </summary>
		void refreshWaveInDevices()
		{
			m_devices = enumerateDevices();

			int deviceIndex = 0;
			for (; deviceIndex < m_devices.Count && deviceIndex < MAX_SOUND_ANALYSERS; deviceIndex++)
			{
				if (m_soundAnalysers[deviceIndex].Name != m_devices[deviceIndex].ProductName || !m_soundAnalysers[deviceIndex].IsRunning)		// Use flag to avoid infinite cycling
				{
					m_soundAnalysers[deviceIndex].IsSoundCardDetected = true;

					m_soundAnalysers[deviceIndex].setRecorder(new WaveInRecorder(deviceIndex, m_devices[deviceIndex].ProductName), 0);
					// Reassigns IsEnabled to its own value, which passes the stored flag through
					// the setter again now that the recorder has changed.
					m_soundAnalysers[deviceIndex].IsEnabled = m_soundAnalysers[deviceIndex].IsEnabled;
				}
			}
			if (m_useLoopback)
			{
				if (deviceIndex < MAX_SOUND_ANALYSERS)
                {
					connectLoopback(deviceIndex);
					deviceIndex++;
                }
            }
			
			// Empty the other analysers
			stopAnalysersFromIndex(deviceIndex);
		}

		public int NbSoundAnalysers
		{
			get
			{
				return MAX_SOUND_ANALYSERS;
			}
		}

		/// <summary>
		/// Expects a 0-based user index; values outside 0 to 7 throw.
		/// </summary>
		public SoundAnalyser getAnalyserByUserIndex(int index)
		{
			// Convert to device index
			return m_soundAnalysers[m_userIndexToDeviceIndexMap[index]];
		}

		public SubsystemStatus Status
		{
			get
			{
				return m_status;
			}
		}

		// Save the preferences of the audio devices
		public void savePreferences(XmlNode node)
		{
			// The input type is stored as its integer value. ASIO details are written only in ASIO
			// mode, and a "sound" child is written per slot in slot order, which loadPreferences
			// reads back by position.
			var inputChild = XmlHelpers.createChild(node, "input");
			XmlHelpers.setAttribute(inputChild, "type", (int)InputType);
			XmlHelpers.setAttribute(inputChild, "useLoopback", UseLoopback);

			if (InputType == InputTypeEnum.asio)
			{
				var asioChild = XmlHelpers.createChild(inputChild, "asio");
				// A null driver is saved as an empty string.
				XmlHelpers.setAttribute(asioChild, "driver", ASIODriver != null ? ASIODriver : "");

				// The attribute is omitted when null; loadPreferences turns a missing value or 0
				// back into null.
				if (ASIOBufferLength != null)
					XmlHelpers.setAttribute(asioChild, "bufferLength", (int)ASIOBufferLength);

				var asioChannelsChild = XmlHelpers.createChild(asioChild, "channels");
				foreach (var index in m_asioChannels)
				{
					var channelChild = XmlHelpers.createChild(asioChannelsChild, "channel");
					XmlHelpers.setAttribute(channelChild, "id", index);
				}
			}

			foreach (var analyser in m_soundAnalysers)
			{
				var analyserNode = XmlHelpers.createChild(node, "sound");
				analyser.savePreferences(analyserNode);
			}
		}

		public InputTypeEnum InputType
		{
			get
			{
				return m_inputType;
			}
		}

		public string[] ASIODrivers
		{
			get
			{
				return m_asioRecorder.Drivers;
			}
		}

		public string ASIODriver
		{
			get
			{
				return m_asioRecorder.Driver;
			}
			set
			{
				m_asioRecorder.Driver = value;
			}
		}

		/// <summary>
		/// Null means that no buffer length is requested from the ASIO recorder.
		/// </summary>
		public int? ASIOBufferLength {get; set;}

		public List<string> ASIOChannels
		{
			get
			{
				return m_asioRecorder.Channels;
			}
		}

		public List<int> ASIOSelectedChannels
		{
			get
			{
				return m_asioChannels;
			}
		}
		public void showASIOConfiguration()
        {
			if (ASIODriver != null)
				m_asioRecorder.showConfiguration();
        }

		/// <summary>
		/// The too-many-channels check throws outside the try block. Example: with channels [5, 1,
		/// 3] and a recorder exposing 4 channels, the sorted list is [1, 3, 5]; slots 0 and 1 get
		/// channels 1 and 3, channel 5 ends the loop, and slots 2 to 7 are emptied.
		/// </summary>
		public void connectASIO(List<int> channels)
		{
			if (channels.Count > NbSoundAnalysers)
				throw new Exception("Too many sound analysers needed");

			try
			{
				m_inputType = InputTypeEnum.asio;
				m_asioChannels = new List<int>(channels);
				m_asioChannels.Sort();

				// Must run before Channels.Count is read below.
				m_asioRecorder.refresh();			// Get list of channels
				m_asioRecorder.RequestedBufferLength = ASIOBufferLength;

				int nbSoundAnalysers = 0;
				for (int i = 0; i < m_asioChannels.Count && i < MAX_SOUND_ANALYSERS; i++)
				{
					int channel = m_asioChannels[i];
					if (channel >= m_asioRecorder.Channels.Count)
						break;		// Other channels will be disconnected as well

					nbSoundAnalysers++;
					m_soundAnalysers[i].IsSoundCardDetected = true;
					m_soundAnalysers[i].setRecorder(m_asioRecorder, channel);
					m_soundAnalysers[i].IsEnabled = m_soundAnalysers[i].IsEnabled;
				}
				
				// Empty the other analysers
				stopAnalysersFromIndex(nbSoundAnalysers);

				Status.clearError();
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error starting ASIO recording", ex);
			}
		}

		/// <summary>
		/// Clears the ASIO driver selection and rebuilds every waveIn slot with a new recorder,
		/// whether or not it is running.
		/// </summary>
		public void connectWaveIn()
		{
			try
			{
				ASIODriver = null;
				m_inputType = InputTypeEnum.waveIn;
				m_devices = enumerateDevices();

				int deviceIndex = 0;
				for (; deviceIndex < m_devices.Count && deviceIndex < MAX_SOUND_ANALYSERS; deviceIndex++)
				{
					WaveInRecorder recorder = new WaveInRecorder(deviceIndex, m_devices[deviceIndex].ProductName);
					m_soundAnalysers[deviceIndex].IsSoundCardDetected = true;
					m_soundAnalysers[deviceIndex].setRecorder(recorder, 0);
					m_soundAnalysers[deviceIndex].IsEnabled = m_soundAnalysers[deviceIndex].IsEnabled;
				}
				
				if (m_useLoopback)
				{
					if (deviceIndex < MAX_SOUND_ANALYSERS)
					{
						connectLoopback(deviceIndex);
						deviceIndex++;
					}
						
				}

				// Empty the other analysers
				stopAnalysersFromIndex(deviceIndex);
				
				Status.clearError();
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error starting WaveIn recording", ex);
			}
		}

		/// <summary>
		/// Takes the last slot (index 7), replacing whatever device or loopback recorder it held,
		/// and forces it enabled.
		/// </summary>
		void connectMusicPlayer()
        {
			if (m_musicPlayerRecorder == null)
				return;

            try
            {
				SoundAnalyser lastAnalyser = m_soundAnalysers[m_soundAnalysers.Count - 1];
				lastAnalyser.IsSoundCardDetected = true;
				lastAnalyser.setRecorder(m_musicPlayerRecorder, 0);
				lastAnalyser.IsEnabled = true;
            }
			catch (Exception ex)
            {
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error connecting to LJ Music Player", ex);
			}
		}

		/// <summary>
		/// Creates a fresh LoopbackRecorder on every call and forces the slot enabled, regardless
		/// of its stored flag.
		/// </summary>
		void connectLoopback(int index)
		{
            try
            {
				SoundAnalyser analyser = m_soundAnalysers[index];
				analyser.IsSoundCardDetected = true;

				var loopback = new LoopbackRecorder();
				analyser.setRecorder(loopback, 0);
				analyser.IsEnabled = true;

			}
			catch(Exception ex)
            {
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error creating the loopback music recorder", ex);
			}
		}

		/// <summary>
		/// For each slot, the formula list created with that analyser; analyser_UserIndexChange
		/// hands it to whichever analyser takes that user index.
		/// </summary>
		List<List<VariableFormula>> m_soundAnalysersFormulas = new List<List<VariableFormula>>();

		// Creates everything no matter what empty or full
		void createAnalyser(int index, string name, bool isRunning, Recorder recorder, int channel)
		{
			// Analyser errors hang under the manager's status. Because setup calls this for 0 to 7
			// in order, the Insert at index below acts as an append.
			SoundAnalyser analyser = new SoundAnalyser(index, name);
			analyser.Status.Parent = m_status;

			analyser.setRecorder(recorder, channel);
			analyser.setup(isRunning);			
			
			analyser.UserIndexChange += analyser_UserIndexChange;

			// switch formulas on user index change
			m_soundAnalysersFormulas.Insert(index, new List<VariableFormula>(analyser.Formulas));
			foreach (var formula in analyser.Formulas)
				m_formulas.Add(formula);

			m_soundAnalysers.Add(analyser);
		}

		/// <summary>
		/// Stops and empties slots from index to 7; it also drops the music player recorder even
		/// when index is 8 and no slot is touched.
		/// </summary>
		void stopAnalysersFromIndex(int index)
        {
			for (; index < MAX_SOUND_ANALYSERS; index++)
			{
				m_soundAnalysers[index].stop();
				m_soundAnalysers[index].setIsEmpty();
			}
			m_musicPlayerRecorder = null;
		}

		/// <summary>
		/// Points the user index at the analyser's device slot and gives that analyser the formula
		/// list created for the slot with the same number.
		/// </summary>
		void analyser_UserIndexChange(ISoundAnalyser analyser, int index)
		{
			m_userIndexToDeviceIndexMap[index] = analyser.DeviceIndex;
			(analyser as LE.Model.Sound.SoundAnalyser).Formulas = m_soundAnalysersFormulas[index];
		}
		/// <summary>
		/// List position i is the waveIn device number later passed to WaveInRecorder.
		/// </summary>
		List<NAudio.Wave.WaveInCapabilities> enumerateDevices()
		{
			List<NAudio.Wave.WaveInCapabilities> devices = new List<NAudio.Wave.WaveInCapabilities>();

			for (int i = 0; i < NAudio.Wave.WaveInEvent.DeviceCount; i++)
			{
				NAudio.Wave.WaveInCapabilities cap = NAudio.Wave.WaveInEvent.GetCapabilities(i);
				devices.Add(cap);
			}
			return devices;
		}

		// Loads the preferences of all the sound devices
		public void loadPreferences(XmlNode node)
		{
			// Input settings are read inside a catch-all, so a missing or malformed node leaves
			// the earlier values and the per-sound part below still runs. When the ASIO recorder
			// reports errors after the driver is set, it falls back by clearing the driver,
			// recording the error and emptying every slot. Channels are only stored here;
			// connecting happens later through refreshDevices.
			try
			{
				var inputChild = XmlHelpers.getOptionalChild(node, "input");

				m_useLoopback = XmlHelpers.getOptionalAttributeAsBool(inputChild, "useLoopback", UseLoopback);

				if (inputChild != null && XmlHelpers.getMandatoryAttributeAsInt(inputChild, "type") == (int)InputTypeEnum.asio)
                {
					m_inputType = InputTypeEnum.asio;

					var asioChild = XmlHelpers.getMandatoryChild(inputChild, "asio");
					var driver = XmlHelpers.getMandatoryAttributeAsString(asioChild, "driver");
					ASIOBufferLength = XmlHelpers.getOptionalAttributeAsInt(asioChild, "bufferLength", 0);
					// Zero stands for "not set".
					if (ASIOBufferLength == 0)
						ASIOBufferLength = null;
					ASIODriver = driver;
					if(m_asioRecorder.Status.HasErrors) // fallback, no ASIO recorder detected
                    {
						ASIODriver = null;
						Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MUSIC, "Error connecting to ASIO device " + driver, m_asioRecorder.Status.ToString());
						stopAnalysersFromIndex(0);
					}
					else
                    {
						var channels = new List<int>();

						var channelChildren = XmlHelpers.getMandatoryChild(asioChild, "channels");
						
						foreach (XmlNode channelNode in channelChildren)
						{
							if (channelNode.Name == "channel")
							{
								channels.Add(XmlHelpers.getMandatoryAttributeAsInt(channelNode, "id"));
							}
						}

						m_asioChannels = channels;
					}
				}
			}
			catch
            {
				
            }

			// "sound" nodes are matched to slots by order; extra nodes are skipped.
			int index = 0;
			foreach (XmlNode soundNode in node.ChildNodes)
			{
				if (soundNode.Name == "sound")
				{
					if (index < m_soundAnalysers.Count)
						m_soundAnalysers[index].loadPreferences(soundNode);
					index++;
				}
			}
		}

		public void save(XmlNode node)
		{
		}

		public void load(XmlNode node)
		{
		}

		public void evaluate()
		{
			foreach (SoundAnalyser analyser in m_soundAnalysers)
				analyser.evaluate();
		}

		public List<IFormula> Formulas
		{
			get
			{
				return m_formulas;
			}
		}

		/// <summary>
		/// True as soon as any slot is running.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				foreach (SoundAnalyser analyser in m_soundAnalysers)
				{
					if (analyser.IsRunning)
						return true;
				}
				return false;
			}
		}

		public void stop()
		{
			foreach (SoundAnalyser analyser in m_soundAnalysers)
				analyser.stop();
		}

		// Sets the volume of a given sound card index.
		public void changeVolume(int soundCardIndex, double volume)
		{
			// Check if the requested index is within bounds
			if (soundCardIndex < 0 || soundCardIndex >= MAX_SOUND_ANALYSERS)
				return;

			// Convert the 0 to 100% volume to dB
			double volumeDb = Constants.scale(volume, 0, 100, -50, 50);

			// soundCardIndex is a user index, so it goes through the user-to-device map;
			// music.volume(1, …) arrives here as 0 and reaches the slot stored in
			// m_userIndexToDeviceIndexMap[0].
			SoundAnalyser device = getAnalyserByUserIndex(soundCardIndex);
			device.VolumeDB = volumeDb;
		}
	}
}
