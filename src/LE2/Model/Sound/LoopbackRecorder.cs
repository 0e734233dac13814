/*
 * Captures whatever the default Windows playback device is rendering, using NAudio's WASAPI
 * loopback capture, and hands it out as mono float blocks through SamplesAvailable. start resolves
 * the default render endpoint and requires a 32-bit mix format with one or two channels. It then
 * picks a block length with Recorder's helpers and starts capturing; each DataAvailable callback
 * downmixes into the shared m_samples array. When capture stops, stop tears everything down and a
 * five-second dispatcher timer calls start again until Status shows no error or nobody is
 * listening. A registered endpoint notification raises FormatChanged whenever the default console
 * playback device changes.
 */
using System;
using System.Linq;
using System.Text;
using static LE.Model.SubsystemStatus;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Windows.Threading;
using System.Windows;

namespace LE2.Model.Sound
{
	public class LoopbackRecorder : Recorder
	{
		/// <summary>
		/// Matched as a substring of exception messages to decide whether to append a disconnection
		/// hint to the error text.
		/// </summary>
		const String HR_DEVICE_DISCONNECTED = "0x88890004";

		/// <summary>
		/// Core Audio endpoint callback sink; only the default-device change is forwarded, and the
		/// other notifications are left empty.
		/// </summary>
		class NotificationHandler : IMMNotificationClient
        {
			public event EventHandler<String> DefaultLoopbackDeviceChanged;

			public void OnDefaultDeviceChanged(DataFlow flow, Role role, String defaultDeviceId)
            {
				// Same render/console pair that getDefaultAudioOutDevice queries, so only a change
				// of the endpoint this recorder captures from is reported.
				if (flow == DataFlow.Render && role == Role.Console)
                {
					DefaultLoopbackDeviceChanged?.Invoke(this, defaultDeviceId);
                }
            }
			public void OnDeviceAdded(string pwstrDeviceId)
			{
			}

			public void OnDeviceRemoved(string deviceId)
			{
			}

			public void OnDeviceStateChanged(string deviceId, DeviceState newState)
			{
			}

			public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
			{
			}
		}

		/// <summary>
		/// Null while not registered; the register and unregister methods use it as their guard, so
		/// the callback is registered at most once.
		/// </summary>
		NotificationHandler m_notificationHandler;

		/// <summary>
		/// Only resolves the device name for Name; a failure is recorded in Status instead of
		/// thrown, so the object still exists with the plain "Loopback" name.
		/// </summary>
		public LoopbackRecorder()
		{
			try
            {
				var defaultDevice = getDefaultAudioOutDevice();
				updateName(defaultDevice);
			}
			catch (Exception ex)
			{
				Status.Error = new Event(EventClass.AUDIO_INPUT, "Error getting the default playback device", ex);
			}
		}

		/// <summary>
		/// Capture subclass that requests the loopback stream flag, so a render endpoint can be
		/// recorded; its format is forced to the device mix format, which is the format start
		/// validated.
		/// </summary>
		class WasapiCaptureLoopback : WasapiCapture
        {
			public WasapiCaptureLoopback(MMDevice device, int bufferMs) : base(device, false, bufferMs)
			{
				ShareMode = AudioClientShareMode.Shared;
				this.WaveFormat = device.AudioClient.MixFormat;
			}
			protected override AudioClientStreamFlags GetAudioClientStreamFlags()
			{
				return AudioClientStreamFlags.Loopback;
			}
		}

		/// <summary>
		/// Defaults used until start replaces them with the mix-format rate and the computed block
		/// length.
		/// </summary>
		int m_sampleRate = 22050;
		int m_bufferLength = 256;
		string m_name = "Loopback";
		DispatcherTimer m_retryTimer;
		WasapiCapture m_capture;

		WaveFormat m_format;
		/// <summary>
		/// One reusable buffer: every SamplesAvailable call passes this same array, overwritten by
		/// the next callback, so subscribers must copy data they keep.
		/// </summary>
		float[] m_samples;

		public override string Name
		{
			get
			{
				return m_name;
			}
		}

		private void updateName(MMDevice device)
        {
			m_name = "Loopback for " + device.FriendlyName;
        }

		public override event Recorder.SamplesAvailableHandler SamplesAvailable;
		public override event Recorder.FormatChangedHandler FormatChanged;

		public override int SampleRate
		{
			get
			{
				return m_sampleRate;
			}
		}

		public override int SamplesPerEvent
		{
			get
			{
				return m_bufferLength;
			}
		}


		/// <summary>
		/// The channel argument is ignored. Notifications are registered before the format check,
		/// so a default-device change is still reported after an unsupported format was rejected.
		/// </summary>
		public override void start(int channel)
		{
			try
			{
				MMDevice defaultDevice = getDefaultAudioOutDevice();
				updateName(defaultDevice);

				WaveFormat mixFormat = defaultDevice.AudioClient.MixFormat;

				registerToLoopbackDeviceChange();

				// The conversion loops in m_waveIn_DataAvailable only read 4-byte samples for one
				// or two channels, so any other layout is refused here.
				if (mixFormat.BitsPerSample != 32 || mixFormat.Channels > 2)
                {
					throw new Exception("Unsupported mix format: " + mixFormat.BitsPerSample + " bits, encoding " + mixFormat.Encoding + ", channels " + mixFormat.Channels);
                }

				m_sampleRate = mixFormat.SampleRate;
				m_format = mixFormat;
				m_bufferLength = getBestFFTLengthForSampleRate(m_sampleRate, 0, 8192);
				m_samples = new float[m_bufferLength];

				int bufferLengthMs = computeMsForBufferLength(m_bufferLength, m_sampleRate);
				// Example at 48000 Hz: the FFT length is 4096, which gives 86 ms; Max(Min(86, 25),
				// 86 / 4 = 21) yields a 25 ms capture buffer.
				bufferLengthMs = computeBestBufferMsForPartialSpectrum(bufferLengthMs, Math.Min(bufferLengthMs, 25));

				m_capture = new WasapiCaptureLoopback(defaultDevice, bufferLengthMs);

				// Handlers are attached before StartRecording so that no callback is missed.
				m_capture.DataAvailable += m_waveIn_DataAvailable;
				m_capture.RecordingStopped += m_waveIn_RecordingStopped;
				m_capture.StartRecording();
				// Clearing the error on success is also what ends the retry loop in
				// M_retryTimer_Tick.
				Status.clearError();
			}
			catch (Exception ex)
			{
				string message = "Error starting the audio capture (Loopback)";
				if (ex.Message.Contains(HR_DEVICE_DISCONNECTED))
				{
					message += ". The audio device has been disconnected. Try restarting the capture.";
				}
				Status.Error = new Event(EventClass.AUDIO_INPUT, message, ex);
			}
		}

		/// <summary>
		/// Throws when no default render/console endpoint exists; the enumerator is disposed after
		/// the device is returned.
		/// </summary>
		public MMDevice getDefaultAudioOutDevice()
        {
			using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
			{
				if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console))
				{
					throw new Exception("No default sound playback device. Go in the Windows sound panel and select a device.");
				}

				return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
			}
		}

		private void registerToLoopbackDeviceChange()
		{
			if (m_notificationHandler != null)
				return;

			m_notificationHandler = new NotificationHandler();
			m_notificationHandler.DefaultLoopbackDeviceChanged += notificationHandler_DefaultLoopbackDeviceChanged;

			using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            {
				enumerator.RegisterEndpointNotificationCallback(m_notificationHandler);
            }
		}

		private void unregisterToLoopbackDeviceChange()
		{
			if (m_notificationHandler == null)
				return;

			m_notificationHandler.DefaultLoopbackDeviceChanged -= notificationHandler_DefaultLoopbackDeviceChanged;
			
			using(MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            {
				enumerator.UnregisterEndpointNotificationCallback(m_notificationHandler);
            }
			m_notificationHandler = null;
		}

		/// <summary>
		/// Only raises FormatChanged; the recorder does not restart itself, so switching to the new
		/// device is up to subscribers.
		/// </summary>
		private void notificationHandler_DefaultLoopbackDeviceChanged(object sender, string e)
		{
			FormatChanged?.Invoke();
		}

		/// <summary>
		/// The retry timer is stopped first so a pending retry cannot restart capture after an
		/// explicit stop. Handlers are detached before Dispose so that nothing raised during
		/// disposal reaches this recorder, and all teardown errors are swallowed.
		/// </summary>
		public override void stop(int channel)
		{
			m_retryTimer?.Stop();

			if (m_capture != null)
            {
				try
				{
					m_capture.DataAvailable -= m_waveIn_DataAvailable;
					m_capture.RecordingStopped -= m_waveIn_RecordingStopped;
					m_capture.Dispose();
				}
				catch
                {
                }
				m_capture = null;
			}

            try
            {
				unregisterToLoopbackDeviceChange();
            }
			catch
            {
            }

			Status.clearError();
		}

		private void m_waveIn_RecordingStopped(object sender, StoppedEventArgs e)
		{
			// The event is handled only when it comes from the current capture or when no capture
			// exists.
			if (m_capture != null && sender != m_capture)       // This is a spurious event, just ignore it
				return;

			// The error event is built before stop(0), because stop nulls m_capture and clears
			// Status; it is assigned after stop so that clearError cannot wipe it.
			Event ev = null;

			if (m_capture != null && e.Exception != null)
			{
				string message = "Error capturing audio on " + m_name;
				if (e.Exception.Message.Contains(HR_DEVICE_DISCONNECTED))
				{
					message += ". The audio device has been disconnected. We'll try reconnecting.";
				}
				ev = new Event(EventClass.AUDIO_INPUT, message, e.Exception);			
			}
			stop(0);

			if (ev != null)
				Status.Error = ev;

			// DispatcherTimer is created and started on the application's UI dispatcher; the timer
			// is created once and restarted on every later stop.
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (m_retryTimer == null)
				{
					m_retryTimer = new DispatcherTimer();
					m_retryTimer.Interval = TimeSpan.FromSeconds(5);
					m_retryTimer.Tick += M_retryTimer_Tick;
				}
				m_retryTimer?.Start();
			}));
		}

		/// <summary>
		/// The timer acts as a one-shot: it stops itself and does not retry when SamplesAvailable
		/// has no subscribers. start catches its own errors, so Status.HasErrors is the only
		/// failure signal that re-arms the timer.
		/// </summary>
		private void M_retryTimer_Tick(object sender, EventArgs e)
		{
			m_retryTimer.Stop();
			if (SamplesAvailable == null)
				return;

			try
			{
				start(0);
			}
			catch (Exception)
			{

			}

			if(Status.HasErrors)
				m_retryTimer.Start();			// Try again
								
		}

		private void m_waveIn_DataAvailable(object sender, WaveInEventArgs e)
		{
			byte[] buffer = e.Buffer;
			float[] samples = m_samples;
			
			int nbBytesPerSample = m_format.BitsPerSample / 8;
			int nbBytesPerFrame = nbBytesPerSample * m_format.Channels;

			// Example with stereo 32-bit audio: a frame is 8 bytes, so 3840 bytes give 480 frames;
			// frames beyond the buffer length are dropped, and entries past nbSamples keep stale
			// values.
			int nbSamples = Math.Min(e.BytesRecorded / nbBytesPerFrame, samples.Length);

			int index = 0;
			if (m_format.BitsPerSample == 32 && m_format.Channels == 2)
            {
				for (int i = 0; i < nbSamples; i++)
				{
					float s1 = BitConverter.ToSingle(buffer, index);
					index += nbBytesPerSample;

					float s2 = BitConverter.ToSingle(buffer, index);
					index += nbBytesPerSample;

					// Stereo is folded to mono by averaging left and right.
					samples[i] = (float)((s1 + s2) / 2.0);
				}
			}
			else if (m_format.BitsPerSample == 32 && m_format.Channels == 1)
			{
				for (int i = 0; i < nbSamples; i++)
				{
					float s1 = BitConverter.ToSingle(buffer, index);
					index += nbBytesPerSample;

					samples[i] = s1;
				}
			}

			// Always reports channel 0, the single channel of this recorder.
			SamplesAvailable?.Invoke(0, nbSamples, samples);
		}
	}
}
