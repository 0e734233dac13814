using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;
using NAudio.Wave;

namespace LE2.Model.Sound
{
	/// <summary>
	/// Records the input channels of an ASIO driver: one driver, one analyser per selected channel. The driver's
	/// samples are interleaved over all its input channels and handed out channel by channel.
	/// </summary>
	public class ASIORecorder : Recorder
	{
		private const int DEFAULT_SAMPLE_RATE = 44100;
		private AsioOut m_asio;
		private string m_driver;
		private List<string> m_channels = new List<string>();
		private readonly HashSet<int> m_startedChannels = new HashSet<int>();
		private int m_sampleRate = DEFAULT_SAMPLE_RATE;
		private int m_samplesPerEvent = 512;
		private float[] m_interleaved = new float[0];
		private float[] m_samples = new float[0];

		public override event SamplesAvailableHandler SamplesAvailable;
		public override event FormatChangedHandler FormatChanged;

		public override string Name => m_driver ?? "ASIO";
		public override int SampleRate => m_sampleRate;
		public override int SamplesPerEvent => m_samplesPerEvent;

		/// <summary>The ASIO drivers installed (none where ASIO isn't available).</summary>
		public string[] Drivers
		{
			get
			{
				try { return AsioOut.GetDriverNames(); }
				catch (Exception) { return new string[0]; }
			}
		}

		/// <summary>The selected driver; null for none. Setting it opens the driver and reads its channels.</summary>
		public string Driver
		{
			get { return m_driver; }
			set
			{
				if (m_driver == value) return;
				close();
				m_driver = value;
				refresh();
			}
		}

		public List<string> Channels => m_channels;

		/// <summary>ASIO drivers choose their buffer length in their own control panel: kept for the preferences only.</summary>
		public int? RequestedBufferLength { get; set; }

		public override string getChannelName(int channel)
		{
			return channel >= 0 && channel < m_channels.Count ? " - " + m_channels[channel] : "";
		}

		/// <summary>Opens the driver if needed and reads the names of its input channels.</summary>
		public void refresh()
		{
			m_channels = new List<string>();
			if (m_driver == null) return;
			try
			{
				if (m_asio == null) m_asio = new AsioOut(m_driver);
				for (int i = 0; i < m_asio.DriverInputChannelCount; i++) m_channels.Add(m_asio.AsioInputChannelName(i));
				Status.clearError();
			}
			catch (Exception e)
			{
				close();
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_SOUND, "Error opening ASIO driver " + m_driver, e);
			}
		}

		public void showConfiguration()
		{
			m_asio?.ShowControlPanel();
		}

		public override void start(int channel)
		{
			m_startedChannels.Add(channel);
			if (m_asio == null) refresh();
			if (m_asio == null || m_asio.PlaybackState == PlaybackState.Playing) return;
			int sampleRate = m_sampleRate, samplesPerEvent = m_samplesPerEvent;
			try
			{
				m_sampleRate = m_asio.IsSampleRateSupported(48000) ? 48000 : DEFAULT_SAMPLE_RATE;
				m_asio.InitRecordAndPlayback(null, m_asio.DriverInputChannelCount, m_sampleRate);
				m_samplesPerEvent = m_asio.FramesPerBuffer;
				m_asio.AudioAvailable += asio_AudioAvailable;
				m_asio.Play();
				Status.clearError();
				if (sampleRate != m_sampleRate || samplesPerEvent != m_samplesPerEvent) FormatChanged?.Invoke();
			}
			catch (Exception e)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_SOUND, "Error starting music recording (ASIO " + m_driver + ")", e);
			}
		}

		public override void stop(int channel)
		{
			m_startedChannels.Remove(channel);
			if (m_startedChannels.Count == 0) close();
		}

		private void close()
		{
			if (m_asio == null) return;
			AsioOut asio = m_asio;
			m_asio = null;
			try
			{
				asio.AudioAvailable -= asio_AudioAvailable;
				asio.Stop();
				asio.Dispose();
			}
			catch { }
		}

		private void asio_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
		{
			int nbChannels = e.InputBuffers.Length;
			int nbSamples = e.SamplesPerBuffer;
			if (m_interleaved.Length != nbSamples * nbChannels) m_interleaved = new float[nbSamples * nbChannels];
			if (m_samples.Length != nbSamples) m_samples = new float[nbSamples];
			e.GetAsInterleavedSamples(m_interleaved);
			foreach (int channel in m_startedChannels.ToList())
			{
				if (channel >= nbChannels) continue;
				for (int i = 0; i < nbSamples; i++) m_samples[i] = m_interleaved[i * nbChannels + channel];
				SamplesAvailable?.Invoke(channel, nbSamples, m_samples);
			}
		}
	}
}
