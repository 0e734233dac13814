using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace LE.Model.Sound
{
    /// <summary>
    /// Forward Fourier transform of real samples (any length, powers of 2 are fastest), full complex output scaled by
    /// 1/sqrt(N): Math.NET's default convention, as the analyser's window scaling expects.
    /// </summary>
    public class FFT
    {
        private Complex[] m_buffer = new Complex[0];

        public void TransformForward(double[] samples, double[] real, double[] imaginary)
        {
            // The buffer is reused and reallocated only when the sample count changes, so one
            // instance must not serve concurrent calls. real and imaginary must be at least
            // samples.Length long.
            if (m_buffer.Length != samples.Length) m_buffer = new Complex[samples.Length];
            for (int i = 0; i < samples.Length; i++) m_buffer[i] = new Complex(samples[i], 0);
            Fourier.Forward(m_buffer, FourierOptions.Default);
            for (int i = 0; i < samples.Length; i++)
            {
                real[i] = m_buffer[i].Real;
                imaginary[i] = m_buffer[i].Imaginary;
            }
        }
    }
}
