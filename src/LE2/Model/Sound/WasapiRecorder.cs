/*
 * Captures audio from a WASAPI capture endpoint chosen by friendly name, converts each buffer of
 * 32-bit float frames to mono, and passes it to SamplesAvailable subscribers inside the capture
 * callback. start picks a shared-mode format the device supports, sizes the sample buffer with
 * getBestFFTLengthForSampleRate and derives the capture latency from that size. When recording
 * stops, the capture is torn down and any error is stored in Status. A five-second DispatcherTimer
 * then keeps calling start while errors remain and someone is subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static LE.Model.SubsystemStatus;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Windows;
using System.Windows.Threading;

namespace LE2.Model.Sound
{
	public class WasapiRecorder : Recorder
	{
        private const string HR_DEVICE_DISCONNECTED = "0x88890004";

        private DispatcherTimer                 m_retryTimer;
        private WasapiCapture                   m_capture;
        private WaveFormat                      m_format;
        private string                          m_name;
        private float[]                         m_samples;
        private int                             m_sampleRate    = 22050;
        private int                             m_bufferLength  = 256;

		public WasapiRecorder(MMDevice device):base() {
            m_name      = device.FriendlyName;
		}

		/// <summary>
		/// Lists the active capture endpoints; the enumerator is disposed once the list is built.
		/// </summary>
		public static List<MMDevice> enumerateDevices()
		{
            using (var enumerator = new MMDeviceEnumerator()) {
                return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => d).ToList();
            }
		}

		public override string Name => m_name;

        public override event SamplesAvailableHandler SamplesAvailable;
		public override event FormatChangedHandler FormatChanged;

		public override int SampleRate {
            get {
                return m_sampleRate;
            }
        }

        public override int SamplesPerEvent
		{
            get {
                return m_bufferLength;
            }
        }

        /// <summary>
        /// The channel argument is not used. The device is looked up by name on every start, so a
        /// device that returns with the same friendly name is picked up again.
        /// </summary>
        public override void start(int channel)
        { 
            try {
                MMDevice device = findDeviceByName(m_name);
                WaveFormat format = getCompatibleFormat(device);
                if(format==null) {
                    throw new Exception("Unable to find a suitable sound format");
                }
                // The probed format is replaced with an IEEE float format of the same rate and
                // channel count, which is what m_waveIn_DataAvailable decodes.
                format = WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels);
                m_sampleRate        = format.SampleRate;
                m_format            = format;

                // The sample buffer length comes from the base helper for this rate, with bounds 0
                // and 8192, and SamplesPerEvent reports it.
                m_bufferLength      = getBestFFTLengthForSampleRate(m_sampleRate, 0, 8192);
                m_samples           = new float[m_bufferLength];

                int inputLatencyMs  = computeMsForBufferLength(m_bufferLength, m_sampleRate);
                inputLatencyMs      = computeBestBufferMsForPartialSpectrum(inputLatencyMs, Math.Min(inputLatencyMs, 25));

                // In NAudio, the second argument enables event-driven capture and the third sets
                // the buffer length in milliseconds.
                m_capture           = new WasapiCapture(device, true, inputLatencyMs);
                m_capture.WaveFormat = m_format;
                m_capture.ShareMode = AudioClientShareMode.Shared;
                m_capture.DataAvailable += m_waveIn_DataAvailable;
                m_capture.RecordingStopped += m_waveIn_RecordingStopped;
                m_capture.StartRecording();

                Status.clearError();
            }
            catch(Exception ex) {
                string message  = "Error starting the audio capture (Loopback)";
                // Messages that contain the device-disconnected code get a hint to restart the
                // capture.
                if(ex.Message.Contains(HR_DEVICE_DISCONNECTED)) {
                    message     += ". The audio device has been disconnected. Try restarting the capture.";
                }
                Status.setErrorAndThrow(new Event(EventClass.ERROR_CLASS_SOUND, message, ex));
            }
        }

        public override void stop(int channel)
        { 
            if(m_retryTimer!=null)
            {
                m_retryTimer.Stop();
            }
            if(m_capture!=null) {
                try {
                    /// Dispose from the main thread will cause an exception (ex. "Invalid Handle")
                    /// Make sure we are no longer updating.
                    m_capture.DataAvailable -= m_waveIn_DataAvailable;
                    m_capture.RecordingStopped -= m_waveIn_RecordingStopped;
                    m_capture.Dispose();
                }
                catch {

                }
                // Cleared even if Dispose threw, so a later start builds a fresh capture.
                m_capture           = null;
            }
            // Clearing Status here is why the callers that report an error do so after calling
            // stop.
            Status.clearError();
        }

        /// <summary>
        /// Tries 32-bit stereo at the device mix rate, then at 48000, 44100, 22050 and 11025, then
        /// the same rates in mono, and returns the first shared-mode match or null.
        /// </summary>
        private WaveFormat getCompatibleFormat(MMDevice device)
		{
            using (var cl = device.AudioClient) {
                int[] potentialRates = new int[]{ cl.MixFormat.SampleRate, 48000, 44100, 22050, 11025 };
                foreach(WaveFormat f in potentialRates.Select(rate => new WaveFormat(rate, 32, 2)).Concat(potentialRates.Select(rate => new WaveFormat(rate, 32, 1))).ToArray()) {
                    if (cl.IsFormatSupported(AudioClientShareMode.Shared, f)) {
                        return f;
                    }
                }
            }
            return null;
        }

		private void m_waveIn_RecordingStopped(object sender, StoppedEventArgs e)
		{
            // Ignores stop events from a capture that has already been replaced.
            if (m_capture != null && sender != m_capture) {
                return;
            }
            Event err = null;
            if(m_capture != null && e.Exception != null) {
                string message = "Error capturing audio on " + m_name;
                if(e.Exception.Message.Contains(HR_DEVICE_DISCONNECTED) || e.Exception.Message.IndexOf("not implemented",StringComparison.OrdinalIgnoreCase)!=-1) {
                    message += ". The audio device has been disconnected. We'll retry later.";
                }
                err = new Event(EventClass.ERROR_CLASS_SOUND, message, e.Exception);
            }
            // stop clears Status, so the error is assigned afterwards so that it survives.
            stop(0);
            if(err!=null) {
                Status.Error = err;
            }
            // Queued on the application dispatcher, so it runs after the stop call above and that
            // stop does not cancel this retry.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                if(m_retryTimer==null) {
                    m_retryTimer = new DispatcherTimer();
                    m_retryTimer.Interval = TimeSpan.FromSeconds(5);
                    m_retryTimer.Tick += M_retryTimer_Tick;
                }
                if(m_retryTimer!=null) {
                    m_retryTimer.Start();
                }
            }));
        }

		private void M_retryTimer_Tick(object sender, EventArgs e)
		{
            m_retryTimer.Stop();
            // With no subscribers, nobody needs samples, so retrying ends here.
            if(SamplesAvailable==null) {
                return;
            }
            try {
                start(0);
            }
            catch(Exception _) {

            }
            // Keeps retrying every five seconds while start leaves an error in Status.
            if(Status.HasErrors) {
                m_retryTimer.Start();
            }
		}

		private MMDevice findDeviceByName(string name)
		{
            return enumerateDevices().FirstOrDefault(de => de.FriendlyName == name);
		}

		/// <summary>
		/// Decodes frames into the shared m_samples array, truncated to its length. The same array
		/// is reused on every callback, so subscribers that keep samples must copy them.
		/// </summary>
		private void m_waveIn_DataAvailable(object sender, WaveInEventArgs e)
		{
            byte[] buffer = e.Buffer;
            float[] samples = m_samples;
            int bytesPerSample = m_format.BitsPerSample / 8;
            int bytesPerFrame = bytesPerSample * m_format.Channels;

            int nbSamples = Math.Min(e.BytesRecorded /bytesPerFrame, samples.Length);
            int index = 0;

            if(m_format.BitsPerSample == 32 && m_format.Channels == 2) {
                for(int i = 0; i < nbSamples; i++) {
                    float s1= BitConverter.ToSingle(buffer, index);
                    index += bytesPerSample;
                    float s2 = BitConverter.ToSingle(buffer, index);
                    index += bytesPerSample;
                    // Stereo frames are averaged to mono; for example, 0.5 and -0.1 give 0.2.
                    samples[i] = (s1 + s2) / 2;
                }
            }
            else if(m_format.BitsPerSample == 32 && m_format.Channels == 1) {
                for(int i= 0; i < nbSamples; i++) {
                    float s = BitConverter.ToSingle(buffer,index);
                    index += bytesPerSample;
                    samples[i] = s;
                }
            }
            /*Synchronous*/
            SamplesAvailable?.Invoke(0, nbSamples, samples);
		}
	}
}
