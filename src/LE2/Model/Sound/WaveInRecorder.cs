/*
 * Captures audio from a WaveIn device, selected by number, as 16-bit PCM, converts it to mono
 * floats and hands each buffer synchronously to SamplesAvailable subscribers. start picks the
 * first supported format from a fixed list, sizes the buffer and latency from the sample rate, and
 * attaches the mono or stereo decoder that matches the channel count. When recording stops, the
 * device is released and any error is kept in Status. A five-second DispatcherTimer then retries
 * start while the device at that number still reports the same product name.
 */
using static LE.Model.SubsystemStatus;
using NAudio.Wave;
using System;
using System.Windows;
using System.Windows.Threading;

namespace LE2.Model.Sound
{
	public class WaveInRecorder : Recorder
	{
        private DispatcherTimer     m_retryTimer;
        private int                 m_deviceNumber;
        private string              m_name;
        private WaveInEvent         m_waveIn;
        private float[]             m_samples;
        private int                 m_sampleRate    = 22050;
        private int                 m_bufferLength  = 256;
        private int                 m_nbChannels    = 1;

		public WaveInRecorder(int deviceNumber, string name)
		{
            m_name          = name;
            m_deviceNumber  = deviceNumber;
		}

		public override string Name => m_name;

        public override event SamplesAvailableHandler SamplesAvailable;
        public override event FormatChangedHandler FormatChanged;

        public override int SampleRate
        {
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
		/// The channel argument is not used. The fields are assigned only after the format, buffer
		/// size and latency have all been computed.
		/// </summary>
		public override void start(int channel)
		{
            try {
                WaveInEvent waveIn = new WaveInEvent();
                waveIn.DeviceNumber = m_deviceNumber;

           
                WaveInCapabilities cap      = WaveInEvent.GetCapabilities(m_deviceNumber);
                var (sampleRate, channels)  = getCompatibleSampleRate(cap);
                if (sampleRate == -1) {
                    throw new Exception("Unable to find a suitable sound format");
                }
                // WaveIn delivers 16-bit integer samples, which the data handlers decode by hand.
                waveIn.WaveFormat = new WaveFormat(sampleRate, 16, channels);
                int bufferSize          = getBestFFTLengthForSampleRate(sampleRate, 0, 8192);
                m_samples               = new float[bufferSize];

                int latency = computeMsForBufferLength(bufferSize, sampleRate);
                latency     = computeBestBufferMsForPartialSpectrum(latency, Math.Min(latency, 25));
                // BufferMilliseconds sets how much audio each DataAvailable callback carries.
                waveIn.BufferMilliseconds = latency;

                m_bufferLength  = bufferSize;
                m_sampleRate    = sampleRate;
                m_nbChannels    = channels;
                m_waveIn        = waveIn;
                // Only one decoder is attached, chosen by channel count, because the byte layout
                // of a frame differs between them.
                if (m_nbChannels == 1) {
                    m_waveIn.DataAvailable += m_waveInMono_DataAvailable;
                }
                else {
                    m_waveIn.DataAvailable += m_waveInStereo_DataAvailable;
                }
                m_waveIn.RecordingStopped += m_waveIn_RecordingStopped;
                m_waveIn.StartRecording();
                Status.clearError();
            }
            catch (Exception ex) {
                // stop clears Status, so the error is set after it.
                stop(channel);
                Status.Error = new Event(EventClass.ERROR_CLASS_SOUND, "Error statring music recording (WaveIn)" ,ex);
            }
        }

        public override void stop(int channel)
		{
            if(m_waveIn!=null) {
                // Both handlers are detached because either one may be attached; removing a
                // handler that was never attached has no effect.
                m_waveIn.DataAvailable -= m_waveInMono_DataAvailable;
                m_waveIn.DataAvailable -= m_waveInStereo_DataAvailable;
                m_waveIn.RecordingStopped -= m_waveIn_RecordingStopped;

                try {
                    m_waveIn.Dispose();
                }
                catch {

                }
                m_waveIn = null;
            }
            Status.clearError();
            if(m_retryTimer!=null) {
                m_retryTimer.Stop();
            }
		}

		/// <summary>
		/// formats and rates are parallel arrays: a supported format at index i returns rates[i],
		/// with stereo tried before mono and higher rates first. Returns (-1, 1) when nothing
		/// matches, which start treats as failure.
		/// </summary>
		private (int,int) getCompatibleSampleRate(WaveInCapabilities cap)
		{
            (int,int)[] rates = new (int,int)[] { (48000,2), (44100, 2), (22050, 2), (11025, 2), (48000,1),( 44100,1), (22050,1), (11025,1) };
            SupportedWaveFormat[] formats = new SupportedWaveFormat[] { SupportedWaveFormat.WAVE_FORMAT_48S16, SupportedWaveFormat.WAVE_FORMAT_44S16, SupportedWaveFormat.WAVE_FORMAT_2S16, SupportedWaveFormat.WAVE_FORMAT_1S16, SupportedWaveFormat.WAVE_FORMAT_48M16, SupportedWaveFormat.WAVE_FORMAT_44M16, SupportedWaveFormat.WAVE_FORMAT_2M16, SupportedWaveFormat.WAVE_FORMAT_1M16};
            SupportedWaveFormat cur = 0;
            for (int i = 0; i < formats.Length; i++) {
                cur = formats[i];
                if (cap.SupportsWaveFormat(cur)) {
                    return rates[i];
                }
            }
            return (-1,1);
		}

		private void m_waveIn_RecordingStopped(object sender, StoppedEventArgs e)
		{
            Event status = null;
            if(m_waveIn!=null && e.Exception!=null) {
                status = new Event(EventClass.ERROR_CLASS_SOUND, "Device disconnected. Error analysing music on " + m_name, e.Exception);
            }
            stop(0);
            if (status != null) {
                Status.Error    = status;
            }
            // Queued on the application dispatcher, so it runs after the stop call above and that
            // stop does not cancel this retry.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                if (m_retryTimer == null) {
                    m_retryTimer        = new DispatcherTimer();
                    m_retryTimer.Interval = TimeSpan.FromSeconds(5);
                    m_retryTimer.Tick   += M_retryTimer_Tick;
                }
                if (m_retryTimer != null) {
                    m_retryTimer.Start();
                }
            }));
        }

        private void M_retryTimer_Tick(object sender, EventArgs e)
        {
            m_retryTimer.Stop();
            if (SamplesAvailable == null) {
                return;
            }
            try {
                WaveInCapabilities cap = WaveInEvent.GetCapabilities(m_deviceNumber);
                // start is only attempted when the device at the stored number still reports the
                // stored product name.
                if(m_name==cap.ProductName) {
                    start(0);
                }
            }
            catch (Exception _) {

            }
            // Retries again in five seconds whenever no capture is running.
            if(m_waveIn==null) {
                m_retryTimer.Start();
            }
        }

        private void m_waveInMono_DataAvailable(object sender, WaveInEventArgs e)
		{
            byte[] buffer       = e.Buffer;
            float[] samples     = m_samples;
            // Each mono sample takes two bytes, and the count is truncated to the buffer length.
            // m_samples is reused on each callback, so subscribers that keep data must copy it.
            int nbSamples       = Math.Min(e.BytesRecorded / 2, samples.Length);
            int index           = 0;
            for(int i=0; i<nbSamples; i++)
			{
                // A little-endian 16-bit sample is scaled to about -1..1; for example, bytes 0x00
                // and 0x40 give 16384, and 16384 / 32767 ≈ 0.5.
                short c             = (short)((buffer[index+1] << 8) | buffer[index] );
                samples[i]          = c / 32767.0f;
                index += 2;
            }
            SamplesAvailable?.Invoke(0,nbSamples,samples);//Synchronous
		}

		private void m_waveInStereo_DataAvailable(object sender, WaveInEventArgs e)
		{
            byte[] buffer       = e.Buffer;
            float[] samples     = m_samples;
            int nbSamples       = Math.Min(e.BytesRecorded/4, samples.Length);
            int index           = 0;
            for(int i=0; i < nbSamples; i++) {
                short left      = (short)((buffer[index + 1] << 8) | buffer[index]);
                int sri         = index + 2;
                short right     = (short)((buffer[sri + 1] << 8) | buffer[sri]);
                // Dividing the sum of both channels by twice 32767 averages them into one
                // normalised sample; for example, 32767 and 0 give 0.5.
                samples[i]      = (left + right) / 65534.0f;
                index           += 4;
            }
            SamplesAvailable?.Invoke(0,nbSamples,samples);//Synchronous
		}
	}
}
