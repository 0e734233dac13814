/*
 * Holds a named color that is either one HSL value or a gradient through several, sampled by a
 * position from 0 to 1. With more than one color, prepareGradient places each color on a disk (hue
 * as angle, saturation as radius) and stores its cumulative, normalized path length in m_points.
 * hueAt, saturationAt and intensityAt locate the surrounding pair through computeGradientPointsAt
 * and interpolate between them. Setting Colors, EquidistantColors or SnapTransitions to a new
 * value rebuilds m_points (when there is more than one color) before raising the matching change
 * event. save and load write and read the same XML layout.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Color = LE.Model.Color;

namespace LE2.Model.ColorPalette
{
    public class SuperColor
    {
        private bool m_equidistantColors = false; // Is each segment of the color strip equally spanned in time, or do warmer colors use a wider margin than colder ones?
        private bool m_snapTransitions = false; // Should transitions of colors be abrupt (no blending)?

        public delegate void ColorsChangedHandler(SuperColor color);
        public delegate void EquidistantColorsChangedHandler(SuperColor color);

        /// <summary>
        /// One entry per color, built only when there are at least two colors; single-color
        /// instances never read it, because every sampling method returns early for that case.
        /// </summary>
        private GradientPoint[] m_points;

        /// <summary>
        /// A color projected onto the disk of radius 0.5 centred at (0.5, 0.5), plus its luminance
        /// and its share of the total path length up to this color.
        /// </summary>
        struct GradientPoint
        {
            public double distance; // Normalized to 0-1
            public double x;
            public double y;
            public double l;
        }

        /// <summary>
        /// Starts with one fully saturated, mid-luminance color at hue 0; m_points stays null.
        /// </summary>
        public SuperColor()
        {
            m_colors = new Color.HSL[1];
            m_colors[0] = new Color.HSL(0, 1, 0.5f);
        }

        /// <summary>
        /// Both the id and the name are set to the given name, replacing the random GUID id.
        /// </summary>
        public SuperColor(string name, float hue, float saturation, float luminance)
        {
            m_name = name;
            m_id = name;
            m_colors = new Color.HSL[1];
            m_colors[0] = new Color.HSL(hue, saturation, luminance);
        }
        public SuperColor(string name, Color.HSL[] colors)
        {
            if (colors.Length == 0) throw new Exception("At least one color must be specified");

            m_name = name;
            m_id = name;
            // Goes through the Colors setter, so the array is copied and the gradient is built
            // here.
            this.Colors = colors;
        }

        public delegate void NameChangedHandler(SuperColor color);


        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "id", Id);
            XmlHelpers.setAttribute(node, "name", Name);

            // The flags are written only when true; load defaults missing flags to false, so a
            // round trip keeps them.
            if (this.EquidistantColors) XmlHelpers.setAttribute(node, "equidistant", this.EquidistantColors);
            if (this.SnapTransitions) XmlHelpers.setAttribute(node, "snapTransitions", this.SnapTransitions);

            XmlNode colorsNode = XmlHelpers.createChild(node, "colors");
            foreach (Color.HSL c in m_colors)
            {
                XmlNode colorNode = XmlHelpers.createChild(colorsNode, "color");
                XmlHelpers.setAttribute(colorNode, "h", (double)c.Hue);
                XmlHelpers.setAttribute(colorNode, "s", (double)c.Saturation);
                XmlHelpers.setAttribute(colorNode, "l", (double)c.Luminance);
            }

        }

        public void load(XmlNode node)
        {
            m_id = XmlHelpers.getMandatoryAttributeAsString(node, "id");
            m_name = XmlHelpers.getMandatoryAttributeAsString(node, "name");

            // The flags are assigned before Colors below, so the gradient built by the setter
            // already uses the loaded equidistant setting.
            m_equidistantColors = XmlHelpers.getOptionalAttributeAsBool(node, "equidistant", false);
            m_snapTransitions = XmlHelpers.getOptionalAttributeAsBool(node, "snapTransitions", false);

            XmlNode colorsNode = XmlHelpers.getMandatoryChild(node, "colors");
            List<Color.HSL> colors = new List<Color.HSL>();
            foreach (XmlNode n in colorsNode.ChildNodes)
            {
                // Children with any other element name are skipped.
                if (n.Name == "color")
                {
                    double h = XmlHelpers.getMandatoryAttributeAsDouble(n, "h");
                    double s = XmlHelpers.getMandatoryAttributeAsDouble(n, "s");
                    double l = XmlHelpers.getMandatoryAttributeAsDouble(n , "l");
                    colors.Add(new Color.HSL((float)h, (float)s, (float)l));
                }
            }
            // The setter throws if no color element was found and raises ColorsChanged.
            this.Colors = colors.ToArray();;
        }

        public void generateNewId()
        {
            m_id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Each instance gets a fresh GUID unless a name-taking constructor or load replaces it.
        /// </summary>
        String m_id = Guid.NewGuid().ToString();
        public String Id { get { return m_id; } }

        public event NameChangedHandler NameChanged;
        string m_name = "Color";
        public string Name
        {
            get { return m_name; }
            set
            {
                // Assigning the current name raises no event.
                if (m_name == value) return;
                m_name = value;
                if (NameChanged != null) NameChanged(this);
            }
        }

        public event ColorsChangedHandler ColorsChanged;
        Color.HSL[] m_colors;
        public Color.HSL[] Colors
        {
            get { return m_colors; }
            set
            {
                if (value.Length == 0) throw new Exception("At least one color must be specified");
                // Copying the array means later replacement of entries in the caller's array does
                // not change this color without the setter being called again.
                m_colors = value.Clone() as Color.HSL[];
                if (value.Length > 1) prepareGradient(m_colors, out m_points);
                if (ColorsChanged != null) ColorsChanged(this);
            }
        }

        public event EquidistantColorsChangedHandler EquidistantColorsChanged;
        public bool EquidistantColors
        {
            get { return m_equidistantColors; }
            set
            {
                if (m_equidistantColors == value) return;
                m_equidistantColors = value;
                // Segment lengths depend on this flag, so the normalized distances must be
                // recomputed.
                if (m_colors.Length > 1) prepareGradient(m_colors, out m_points);
                if (EquidistantColorsChanged != null) EquidistantColorsChanged(this);
            }
        }

        public event EventHandler<bool> SnapTransitionsChanged;
        public bool SnapTransitions
        {
            get { return m_snapTransitions; }
            set
            {
                if (m_snapTransitions == value) return;
                m_snapTransitions = value;
                if (m_colors.Length > 1) prepareGradient(m_colors, out m_points);
                SnapTransitionsChanged?.Invoke(this, m_snapTransitions);
            }
        }

        /// <summary>
        /// Hue (0-360)
        /// </summary>
        public float hueAt(double position)
        {
            if (m_colors.Length == 1) return m_colors[0].Hue; // Special case: 1 color

            // Find the two distance bins in which position lies and interpolate locations
            GradientPoint p1, p2;
            double t = computeGradientPointsAt(position, out p1, out p2);

            // Interpolation runs on the straight line between the two disk points, not around the
            // wheel, so blending hue 0 with hue 180 at full saturation passes through the centre.
            double x = interpolate(t, p1.x, p2.x);
            double y = interpolate(t, p1.y, p2.y);

            // The result is the angle of the interpolated point about the disk centre, as returned
            // by Constants.degreesBetweenPoints.
            return (float) Constants.degreesBetweenPoints(0.5, 0.5, x, y);
        }

        /// <summary>
        /// Saturation (0-1)
        /// </summary>
        public float saturationAt(double position)
        {
            if (m_colors.Length == 1) return m_colors[0].Saturation; // Special case: 1 color
            
            // Find the two distance bins in which position lies and interpolate locations
            GradientPoint p1, p2;
            double t = computeGradientPointsAt(position, out p1, out p2);

            // Example: halfway between hue 0 and hue 90 at saturation 1 the points are (1, 0.5)
            // and (0.5, 0); the midpoint (0.75, 0.25) lies about 0.354 from the centre, giving
            // saturation 0.707.
            double x = interpolate(t, p1.x, p2.x);
            double y = interpolate(t, p1.y, p2.y);

            // All of these are unit positions. Saturation is normalized to being relative to the radius.
            return (float) (System.Math.Sqrt((x - 0.5) * (x - 0.5) + (y - 0.5) * (y - 0.5)) / 0.5);
        }

        /// <summary>
        /// Luminance (0-1)
        /// </summary>
        public float intensityAt(double position)
        {
            if (m_colors.Length == 1) return m_colors[0].Luminance; // Special case: 1 color

            // Find the two distance bins in which position lies and interpolate locations
            GradientPoint p1, p2;
            double t = computeGradientPointsAt(position, out p1, out p2);

            // Luminance is carried separately from the disk and blended linearly.
            return (float)interpolate(t, p1.l, p2.l);
        }

        /// <summary>
        /// Returns where a color sits exactly on the 0 to 1 strip; out-of-range indexes are clamped
        /// to the first or last color.
        /// </summary>
        public double colorPosition(int colorIndex)
        {
            if (m_colors.Length == 1) return 0; // Special case: 1 color
            GradientPoint[] points = m_points;
            if (colorIndex < 0) colorIndex = 0;
            else if (colorIndex >= points.Length) colorIndex = points.Length - 1;

            return points[colorIndex].distance;
        }

        private double computeGradientPointsAt(double position, out GradientPoint p1, out GradientPoint p2)
        {
            // prepareGradient assigns a fully built array in one step, so this local reference
            // keeps one consistent array for the whole lookup.
            GradientPoint[] points = m_points; // Can change during execution

            if (SnapTransitions)
            {
                // If transitions are snapped, ignore gradients and choose the color at the resulting intensity
                // Distance bins should be the same size, so compute the desired color bin size
                int distanceBin = (int)(position * points.Length);
                // Snapping splits the strip into equal bins, one per color, ignoring the stored
                // distances; with 4 colors, position 0.6 gives bin 2, and position 1 gives 4,
                // clamped to 3.
                p1 = p2 = points[Math.Min(points.Length - 1, distanceBin)];
                return 0;
            }

            int binIndex = findDistanceBinForPosition(position, points);
            p1 = points[binIndex];
            p2 = points[binIndex + 1];

            double d1 = p1.distance;
            double d2 = p2.distance;
            // Example: with distances 0.5 and 0.75 around position 0.6, t = 0.1 / 0.25 = 0.4.
            double t = (position - d1) / (d2 - d1);
            return t;
        }

        /// <summary>
        /// Prepares color-wheel positions in a form that can be efficiently
        /// sampled at regular intervals.
        /// </summary>
        void prepareGradient(Color.HSL[] colors, out GradientPoint[] points)
        {
            double[] distances;
            double totalDistance = computeGradientDistances(colors, out distances);

            GradientPoint[] ps = new GradientPoint[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                System.Windows.Point p = posFromHSLUnit(colors[i]);
                ps[i].distance = distances[i] / totalDistance;
                ps[i].x = p.X;
                ps[i].y = p.Y;
                ps[i].l = colors[i].Luminance;
            }
            // The array is completed in a local first so the out field receives it only once it is
            // fully filled.
            points = ps.Clone() as GradientPoint[];
        }

        double interpolate(double position, double v1, double v2)
        {
            return (v2 - v1) * position + v1;
        }

        // Returns the position of a color on a unit circle
        // in which the hue determines the angle to the color and
        // the saturation determines the distance from the origin (center).
        System.Windows.Point posFromHSLUnit(Color.HSL hsl)
        {
            double angle = hsl.Hue / 360.0f * 2 * System.Math.PI;
            double x = 0.5 * hsl.Saturation * System.Math.Cos(angle) + 0.5;
            // Y is subtracted so that increasing hue turns counter-clockwise on a display whose y
            // axis points down.
            double y = 0.5 - 0.5 * hsl.Saturation * System.Math.Sin(angle);
            return new System.Windows.Point(x, y);
        }

        int findDistanceBinForPosition(double position, GradientPoint[] points)
        {
            // Returning the last segment makes t equal 1 there, which yields exactly the last
            // color.
            if (position >= 1) return points.Length - 2; // Special case: position at 1 - which is same position as 0
            if (points.Length <= 2) return 0;

            // Equal segments mean the index follows directly; with 5 colors, position 0.6 gives
            // 2.4, so segment 2, between distances 0.5 and 0.75.
            if (EquidistantColors)
            {
                // No need to run binary search because all bins are same size
                return (int)(position * (points.Length - 1));
            }

            // The chain always returns by index Length - 1, because that point's normalized
            // distance is exactly 1 and position is below 1 here, so with fewer than 16 points no
            // index past the array is read.
            if (points.Length < 16)
            {
                if (position < points[1].distance) return 0;
                if (position < points[2].distance) return 1;
                if (position < points[3].distance) return 2;
                if (position < points[4].distance) return 3;
                if (position < points[5].distance) return 4;
                if (position < points[6].distance) return 5;
                if (position < points[7].distance) return 6;
                if (position < points[8].distance) return 7;
                if (position < points[9].distance) return 8;
                if (position < points[10].distance) return 9;
                if (position < points[11].distance) return 10;
                if (position < points[12].distance) return 11;
                if (position < points[13].distance) return 12;
                return 13;
            }

            // Not the fastest but works for tiny color count
            for (int i = 1; i < points.Length; i++)
            {
                // The strict comparison places a position that equals a boundary into the segment
                // that starts there.
                if (position < points[i].distance) return i - 1;
            }
            return points.Length - 2;
        }

        double computeGradientDistances(Color.HSL[] colors, out double[] distances)
        {
            // prepareGradient never reaches this path, because it runs only with two or more
            // colors.
            if (colors.Length <= 1)
            {
                distances = new double[1];
                distances[0] = 1; // Single color limit
                return 0;
            }

            double totalDistance = 0;
            List<double> distanceList = new List<double>(colors.Length);

            Color.HSL prev = null;
            distanceList.Add(0);
            foreach (Color.HSL c in colors)
            {
                if (prev != null)
                {
                    System.Windows.Point prevPos = posFromHSLUnit(prev);
                    System.Windows.Point pos = posFromHSLUnit(c);
                    // Example: hue 0, hue 180 and then saturation 0 sit at (1, 0.5), (0, 0.5) and
                    // (0.5, 0.5), giving cumulative lengths 0, 1 and 1.5, later normalized to 0,
                    // 0.667 and 1.
                    double dist = EquidistantColors ? 1 : System.Math.Sqrt((prevPos.X - pos.X) * (prevPos.X - pos.X) + (prevPos.Y - pos.Y) * (prevPos.Y - pos.Y));
                    totalDistance += dist;
                    distanceList.Add(totalDistance);
                }

                prev = c;
            }

            // When all colors project to the same point, the whole strip falls on the last
            // segment, with every earlier distance 0 and the last one 1, which keeps the
            // normalization from dividing by zero.
            if (totalDistance == 0)
            {
                totalDistance = 1;
                distanceList[distanceList.Count - 1] = 1;
            }
            distances = distanceList.ToArray();

            return totalDistance;
        }
    }
}
