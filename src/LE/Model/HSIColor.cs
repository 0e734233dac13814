namespace LE.Model
{
    /// <summary>
    /// A colour found by the media colour analysis: hue in degrees (0..359), saturation and intensity (0..1).
    /// </summary>
    public class HSIColor
    {
        public double h;
        public double s;
        public double i;

        /// <summary>
        /// Every component is 0 until the analysis fills the fields.
        /// </summary>
        public HSIColor()
        {
        }
    }
}
