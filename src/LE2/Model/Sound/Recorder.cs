/*
 * Abstract base for audio sources that feed a SoundAnalyser. Subclasses supply rate, block size,
 * name and start/stop for a channel, raise SamplesAvailable with float blocks, and raise
 * FormatChanged when the input changes. The base class holds the status and the attached analyser
 * and provides block-sizing helpers that LoopbackRecorder chains together.
 */
using System;
using System.Linq;
using LE.Model;
using LE.Model.Sound;

namespace LE2.Model.Sound
{
	public abstract class Recorder
	{
		private SoundAnalyser m_soundAnalyser;
		private SubsystemStatus m_status = new SubsystemStatus();

		public abstract int SampleRate
		{
			get;
		}

		public abstract int SamplesPerEvent
		{
			get;
		}

		public abstract void start(int channel);
		public abstract void stop(int channel);

		public abstract event SamplesAvailableHandler SamplesAvailable;
		/// <summary>
		/// nbSamples can be smaller than samples.Length; only the first nbSamples entries are
		/// valid.
		/// </summary>
		public delegate void SamplesAvailableHandler(int channel, int nbSamples, float[] samples);

		public abstract event FormatChangedHandler FormatChanged;
		public delegate void FormatChangedHandler();
		public abstract string Name
		{
			get;
		}
		public virtual string getChannelName(int channel)
		{
			return "";
		}
		public SubsystemStatus Status
		{
			get
			{
				return m_status;
			}
		}
		public SoundAnalyser SoundAnalyser
		{
			get
			{
				return m_soundAnalyser;
			}
			set
			{
				m_soundAnalyser = value;
			}
		}

		/// <summary>
		/// Truncates and then adds 1 ms. Example: 4096 samples at 48000 Hz is 85.3 ms, so the
		/// result is 86.
		/// </summary>
		protected int computeMsForBufferLength(int bufferLength, int sampleRate)
		{
			return (int)(bufferLength / (double)sampleRate * 1000) + 1; // Add a bit more, not a precise computation
		}

		/// <summary>
		/// A quarter of the full block, but never less than minBufferMs; with 86 and 25 the result
		/// is Max(25, 21) = 25.
		/// </summary>
		protected int computeBestBufferMsForPartialSpectrum(int fullBufferMs, int minBufferMs)
        {
			return Math.Max(minBufferMs, fullBufferMs / 4);
		}
		
		/// <summary>
		/// Halves from maxLength and keeps the length whose duration is closest to 70 ms, ignoring
		/// durations of 5 ms or less. Example at 22050 Hz: 8192 gives 371 ms, 4096 gives 185 ms,
		/// 2048 gives 92 ms (off by 22) and 1024 gives 46 ms (off by 24), so 2048 wins.
		/// </summary>
		protected int getBestFFTLengthForSampleRate(int sampleRate, int minLength, int maxLength)
        {
			int fftLength = maxLength;

			int bestFFTLength = fftLength;
			int bestMs = 99999;
			int ms = 9999;

			// ms starts high so that the loop runs at least once; the loop ends after the first
			// length whose duration is 5 ms or less.
			while(ms > 5)			// For low sampling rates, the FFT size can be reduced to achieve better responsiveness with an acceptable loss of resolution
            {
				ms = (int)((double)fftLength / sampleRate * 1000);
				int deltaMs = Math.Abs(ms - 70);
				if (ms> 5 &&  deltaMs < bestMs && fftLength >= minLength && fftLength <= maxLength)
                {
					bestMs = deltaMs;
					bestFFTLength = fftLength;
                }
				fftLength /= 2;			// So far all the FFTs are powers of 2..
			}

			return bestFFTLength;
        }
		private bool isPowerOfTwo(int n)
        {
			double exp = Math.Log(n, 2);	// Get the exponent
			return exp == Math.Floor(exp);
        }
	}
}
