using System;

namespace MathNet.Numerics.Transformations
{
    /// <summary>
    /// FFT Convention Enumeration
    /// </summary>
    /// <remarks>
    /// Defaults derived from the general Math.NET Numerics convention by scaling negative and positive exponents equally by 1/sqrt(length).
    /// </remarks>
    [Flags]
    public enum TransformationConvention
    {
        /// <summary>
        /// Scale negative and positive exponents equally by 1/sqrt(length).
        /// </summary>
        Default = 0,

        /// <summary>
        /// Scale negative exponents with 1/sqrt(length), positive exponents with sqrt(length).
        /// </summary>
        AsymmetricScaling = 0x1,

        /// <summary>
        /// Use a negative imaginary-part in negative exponents, like MatLab does.
        /// This effectively swaps the Fourier Transformation with the Inverse Fourier Transformation.
        /// The result can be expected to be the complex conjugate.
        /// </summary>
        InverseExponent = 0x2,

        /// <summary>
        /// Do not scale negative nor positive exponents.
        /// Backward transformation must be scaled explicitly.
        /// </summary>
        NoScaling = 0x4,

        /// <summary>
        /// MatLab conventions: same flag as asymmetric scaling.
        /// </summary>
        Matlab = 0x1,

        /// <summary>
        /// Numerical Recepies conventions. No scaling in either direction,
        /// instead of negative real-in-exponent version negative-imaginary version us used.
        /// </summary>
        NumericalRecipes = InverseExponent | NoScaling
    }
}
