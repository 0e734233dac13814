namespace MathNet.Numerics
{
    /// <summary>
    /// Numerical constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// <c>Math.E</c> cast to <c>Double</c>.
        /// </summary>
        public const double E = 2.71828182845904523536;

        /// <summary>
        /// <c>Log(E, 2)</c> or <c>1 / Ln(2)</c>.
        /// </summary>
        public const double Log2E = 1.4426950408889634073599247;

        /// <summary>
        /// <c>Log(E, 10)</c> or <c>1 / Ln(10)</c>.
        /// </summary>
        public const double Log10E = 0.4342944819032518276511289;

        /// <summary>
        /// <c>Ln(2)</c>.
        /// </summary>
        public const double Ln2 = 0.6931471805599453094172321;

        /// <summary>
        /// <c>Ln(10)</c> .
        /// </summary>
        public const double Ln10 = 2.3025850929940459010936138;

        /// <summary>
        /// <c>Ln(Pi)</c>.
        /// </summary>
        public const double LnPi = 1.1447298858494001741434274;

        /// <summary>
        /// <c>Math.E ^ -1</c> or <c>1 / Math.E</c>.
        /// </summary>
        public const double InvE = 0.3678794411714423215955238;

        /// <summary>
        /// <c>Math.Sqrt(E)</c>.
        /// </summary>
        public const double SqrtE = 1.6487212707001281468486508;

        /// <summary>
        /// <c>Math.Sqrt(2)</c>.
        /// </summary>
        public const double Sqrt2 = 1.4142135623730950488016887;

        /// <summary>
        /// Math.Sqrt(½) or ½<c>Math.Sqrt(2)</c>.
        /// </summary>
        public const double Sqrt1_2 = 0.7071067811865475244008444;

        /// <summary>
        /// Math.Sqrt(3/4) or (1/2)*<c>Math.Sqrt(3)</c>.
        /// </summary>
        public const double HalfSqrt3 = 0.866025403784438646763723;

        /// <summary>
        /// <c>Math.PI</c> cast to <c>Double</c>.
        /// </summary>
        public const double Pi = 3.1415926535897932384626433;

        /// <summary>
        /// <c>Pi / 2</c>.
        /// </summary>
        public const double Pi_2 = 1.5707963267948966192313216;

        /// <summary>
        /// <c>Pi / 4</c>.
        /// </summary>
        public const double Pi_4 = 0.7853981633974483096156608;

        /// <summary>
        /// <c>Math.Sqrt(Pi)</c>.
        /// </summary>
        public const double SqrtPi = 1.7724538509055160272981674;

        /// <summary>
        /// <c>Math.Sqrt(2 * Pi)</c>.
        /// </summary>
        public const double Sqrt2Pi = 2.5066282746310005024157652;

        /// <summary>
        /// <c>Pi ^ -1</c> or <c>1 / Pi </c>.
        /// </summary>
        public const double InvPi = 0.3183098861837906715377675;

        /// <summary>
        /// <c>(Pi ^ -1) * 2</c>.
        /// </summary>
        public const double TwoInvPi = 0.6366197723675813430755350;

        /// <summary>
        /// <c>Math.Sqrt(Pi) ^ -1</c> or <c>1 / Math.Sqrt(Pi)</c>.
        /// </summary>
        public const double InvSqrtPi = 0.5641895835477562869480795;

        /// <summary>
        /// <c>Math.Sqrt(2 * Pi) ^ -1</c> or <c>1 / Math.Sqrt(2 * Pi)</c>.
        /// </summary>
        public const double InvSqrt2Pi = 0.3989422804014326779399461;

        /// <summary>
        /// <c>2 / Math.Sqrt(Pi) </c>.
        /// </summary>
        public const double TwoInvSqrtPi = 1.1283791670955125738961589;

        /// <summary>
        /// <c>Pi / 180</c>
        /// </summary>
        public const double Degree = 0.0174532925199432957692369;

        /// <summary>
        /// <c>Pi / 200</c>
        /// </summary>
        public const double Grad = 0.0157079632679489661923132;

        /// <summary>
        /// For converting Power-Decibels to Nepers: Ln(10)/20. 1 PdB is equivalent to 0.11512925464970228420089957 Np.
        /// </summary>
        public const double PowerDecibel = 0.11512925464970228420089957;

        /// <summary>
        /// For converting Neutral-Decibels to Nepers: Ln(10)/10. 1 dB is equivalent to 0.23025850929940456840179914 Np.
        /// </summary>
        public const double NeutralDecibel = 0.23025850929940456840179914;

        /// <summary>
        /// Catalan constant
        /// </summary>
        public const double Catalan = 0.9159655941772190150546035;

        /// <summary>
        /// Euler's constant
        /// </summary>
        public const double EulerGamma = 0.57721566490153286060651;

        /// <summary>
        /// Golden ratio constant
        /// </summary>
        public const double GoldenRatio = 1.6180339887498948482045868;

        /// <summary>
        /// Glaisher-Kinkelin constant
        /// </summary>
        public const double Glaisher = 1.2824271291006226368753425;

        /// <summary>
        /// Khinchin's constant
        /// </summary>
        public const double Khinchin = 2.6854520010653062330360099;
    }
}
