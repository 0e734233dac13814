/*
 * Estimates a dominant color for a whole HSI image and for a 3×3 grid of regions inside it,
 * re-running on every change event from the BitmapHSIConverter it listens to. On the first
 * evaluation it reads the converter's size and fixes the region bounds. Each analysis then builds
 * a weighted hue histogram in reusable arrays, with a separate bin for pixels too dark, bright or
 * grey to have a usable hue. The winning hue replaces the stored one only when it clearly beats
 * the stored hue's own count, so small shifts between frames do not change the reported hue.
 */
using LE.Model;
using LE.Model.Color;
using System;
using System.Collections.Generic;
using System.Windows;

namespace LE2.Model.Media
{
    public class BitmapColorAnalyser : IDisposable
    {
        /// <summary>
        /// Bin 360 is the achromatic bin; bins 0 to 359 hold hue in whole degrees.
        /// </summary>
        private const int WHITE_HUE_INDEX = 360;
        /// <summary>
        /// Weight for a pixel's own hue bin; neighbours within four degrees get 25, 16, 12 and 10,
        /// a triangular spread. WHITE_HUE_INC is reused as the outermost neighbour weight.
        /// </summary>
        private const int HUE_INC = 50;
        private const int WHITE_HUE_INC = 10;


        private class RegionAnalysis
        {
            public int x1;
            public int x2;
            public int y1;
            public int y2;
            public HSIColor color = new HSIColor();
        }

        private int m_nbX;
        private int m_nbY;

        private HSIColor m_overallColor = new HSIColor();
        private List<RegionAnalysis> m_regionsAnalysis = new List<RegionAnalysis>();
        /// <summary>
        /// Scratch histograms of 361 bins, cleared at the start of each analyse call and shared by
        /// all regions.
        /// </summary>
        private int[] m_hueCount = new int[361];
        private int[] m_hueNbPixels = new int[361];
        /// <summary>
        /// Luminance weight per hue, computed once in the constructor; the achromatic bin has no
        /// entry because it is never weighted.
        /// </summary>
        private double[] m_hueWeight = new double[360];
        private float[] m_saturationForHues = new float[361];
        private float[] m_intensityForHues = new float[361];
        BitmapHSIConverter m_source;

        bool m_isInitialized = false;
        private Rect m_region = new System.Windows.Rect(0, 0, 0, 0);

        public BitmapColorAnalyser(BitmapHSIConverter source)
        {
            m_source = source;
            source.DataChange += source_DataChange;

            for (int i = 0; i < MediaSlot.NB_REGIONS; i++)
            {
                m_regionsAnalysis.Add(new RegionAnalysis());
            }
            for (int i = 0; i < WHITE_HUE_INDEX; i++)
            {
                m_hueWeight[i] = computeHueWeight(i);
            }
        }

        void source_DataChange(BitmapHSIConverter converter)
        {
            evaluate();
        }

        private void updateParams()
        {

            // Region bounds are computed only once, so the source's size must not change after the
            // first evaluation.
            m_region = new Rect(0, 0, m_source.Width, m_source.Height);
            m_nbX = m_source.Width;
            m_nbY = m_source.Height;

            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    updateRegionAnalysis(x, y);
                }
            }
            m_isInitialized = true;
        }

        /// <summary>
        /// Region index is y * 3 + x. For a width of 100 each third is 33.33: column 0 spans 0..33,
        /// column 1 spans 34..67, and column 2 starts at ceil(66.67) = 67 with its end of 100
        /// clamped to 99. Bounds are inclusive.
        /// </summary>
        private void updateRegionAnalysis(int x, int y)
        {
            int index = y * 3 + x;

            double regionWidth = m_nbX / 3.0;
            double regionHeight = m_nbY / 3.0;

            int x1 = (int)Math.Ceiling(x * regionWidth);
            int x2 = (int)(x1 + regionWidth);
            if (x2 >= m_nbX)
            {
                x2 = m_nbX - 1;
            }

            int y1 = (int)Math.Ceiling(y * regionHeight);
            int y2 = (int)(y1 + regionHeight);
            if (y2 >= m_nbY)
            {
                y2 = m_nbY - 1;
            }

            m_regionsAnalysis[index].x1 = x1;
            m_regionsAnalysis[index].y1 = y1;
            m_regionsAnalysis[index].x2 = x2;
            m_regionsAnalysis[index].y2 = y2;
        }

        public HSIColor OverallColor
        {
            get { return m_overallColor; }
        }

        public HSIColor getRegionColor(int index)
        {
            return m_regionsAnalysis[index].color;
        }

        public void evaluate()
        {
            if (!m_isInitialized)
            {
                updateParams();
            }
            // The whole image is analysed into OverallColor first, then each region into its own
            // color.
            analyse(0, 0, m_nbX - 1, m_nbY - 1, m_overallColor);
            foreach (RegionAnalysis region in m_regionsAnalysis)
            {
                analyse(region.x1, region.y1, region.x2, region.y2, region.color);
            }

        }

        public void Dispose()
        {
            if (m_source != null)
            {
                m_source.DataChange -= source_DataChange;
            }
        }

        /// <summary>
        /// Fills the histogram over the inclusive rectangle, then updates color in place. The
        /// previous h and s of color feed the choice, so each HSIColor must be kept between calls.
        /// </summary>
        private void analyse(int x1, int y1, int x2, int y2, HSIColor color)
        {
            int hueIndex;
            double overallIntensity = 0;
            int maxHueCount = 0;
            int maxHue = 0;

            for (int i = 0; i < m_hueCount.Length; i++)
            {
                m_hueCount[i] = 0;
                m_hueNbPixels[i] = 0;
                m_saturationForHues[i] = 0;
                m_intensityForHues[i] = 0;
            }
            var hues = m_source.Hues;
            var saturations = m_source.Saturations;
            var intensities = m_source.Intensities;
            int nbPixels = 0;
            for (int y = y1; y <= y2; y++)
            {
                // Row y is read from array row m_nbY - y - 1, so y = 0 means the last row of the
                // arrays.
                int index = (m_nbY - y - 1) * m_nbX + x1;
                for (int x = x1; x <= x2; x++)
                {
                    if (hues[index] != double.MinValue)
                    {
                        // Converter hues are on a 0..100 scale; multiplying by 3.6 and adding 0.5
                        // rounds to degrees, so 50 becomes 180.
                        hueIndex = (int)(hues[index] * 3.6 + .5);
                    }
                    else
                    {
                        hueIndex = 0;
                    }
                    float intensity = (float)intensities[index] / 100.0f;
                    float saturation = (float)saturations[index] / 100.0f;
                    // Pixels marked double.MinValue also land here, because the converter sets
                    // that mark only when saturation is at most 0.07 or lightness is at most 0.015
                    // or at least 0.99, and each of these fails the thresholds in this test.
                    if (intensity < 0.15 || intensity > 0.8 || saturation < 0.15)
                    {

                        hueIndex = WHITE_HUE_INDEX;
                        incWhiteHueCount(m_hueCount, intensity, ref maxHueCount, ref maxHue);
                    }
                    else
                    {
                        // Neighbours below 0 or at 360 and above are skipped by incHueCount
                        // instead of wrapping around.
                        incHueCount(hueIndex, m_hueCount, HUE_INC, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex - 4, m_hueCount, WHITE_HUE_INC, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex - 3, m_hueCount, 12, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex - 2, m_hueCount, 16, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex - 1, m_hueCount, 25, intensity, saturation, ref maxHueCount, ref maxHue);


                        incHueCount(hueIndex + 1, m_hueCount, 25, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex + 2, m_hueCount, 16, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex + 3, m_hueCount, 12, intensity, saturation, ref maxHueCount, ref maxHue);
                        incHueCount(hueIndex + 4, m_hueCount, WHITE_HUE_INC, intensity, saturation, ref maxHueCount, ref maxHue);

                    }
                    overallIntensity += intensity;
                    nbPixels++;
                    index++;
                }
            }
            overallIntensity /= (double)nbPixels;




            // A stored saturation of 0 marks the previous result as achromatic, since the
            // achromatic bin never accumulates saturation.
            int oldHueIndex = (color.s == 0 ? WHITE_HUE_INDEX : (int)color.h);
            int bestHueIndex = oldHueIndex;
            int oldHueCount = m_hueCount[oldHueIndex];
            double hueDiff = Math.Abs(maxHue - oldHueIndex);
            if (hueDiff > 180)
            {
                hueDiff = 360 - hueDiff;
            }
            double hueBandwidth = 0.5;
            if (maxHue == WHITE_HUE_INDEX)
            {
                hueBandwidth = 0.7;
            }
            // The new peak wins only if its count times the bandwidth exceeds the old hue's count.
            // With an old count of 1000, a peak of 1800 gives 900 and the old hue stays; a peak of
            // 2100 gives 1050 and wins. An achromatic peak is scaled by 0.7, so it needs about
            // 1.43 times the old count instead of twice.
            if ((double)m_hueCount[maxHue] * hueBandwidth > oldHueCount)
            {
                bestHueIndex = maxHue;
                if (maxHue != WHITE_HUE_INDEX)
                {
                    color.h = bestHueIndex;
                }
            }

            // Intensity and saturation are averages over every contribution to the chosen bin,
            // neighbour-kernel contributions included; for the achromatic bin the saturation comes
            // out 0.
            if (m_hueCount[bestHueIndex] > 0)
            {
                color.i = m_intensityForHues[bestHueIndex] / m_hueNbPixels[bestHueIndex];
                color.s = m_saturationForHues[bestHueIndex] / m_hueNbPixels[bestHueIndex];

            }

        }

        private void incHueCount(int hueIndex, int[] hueCounts, int inc, float intensity, float saturation, ref int maxHueCount, ref int maxHue)
        {
            if (hueIndex < 0 || hueIndex >= WHITE_HUE_INDEX)
            {
                return;
            }
            // distToMid is 1 at intensity 0.5 and 0 at 0 or 1. At intensity 0.5 and saturation 1
            // the factor is 8.5, squared 72.25; with a hue weight of 0.7152 and the center
            // increment of 50 that adds about 2583, while a hue weight of 0.0722 adds about 260.
            double distToMid = (0.5 - Math.Abs(intensity - 0.5)) * 2.0;
            double numPixelsFactorInHue = (6.0 * distToMid + 2.0 * saturation + 0.5);
            double coeff = numPixelsFactorInHue * numPixelsFactorInHue;
            coeff *= m_hueWeight[hueIndex];
            hueCounts[hueIndex] += (int)(((double)inc * coeff));
            // Counts every contribution rather than distinct pixels, so one pixel adds to up to
            // nine bins.
            m_hueNbPixels[hueIndex]++;
            m_saturationForHues[hueIndex] += saturation;
            m_intensityForHues[hueIndex] += intensity;

            // Counts only grow, so the running maximum ends equal to the final peak.
            if (hueCounts[hueIndex] > maxHueCount)
            {
                maxHueCount = hueCounts[hueIndex];
                maxHue = hueIndex;
            }
        }

        /// <summary>
        /// Perceived brightness of the fully saturated hue using Rec. 709 luma coefficients, scaled
        /// to 0..1.
        /// </summary>
        private double computeHueWeight(int hue)
        {
            var rgb = new RGB();
            ColorConverter.HSL2RGB(new HSL(hue, 1f, .5f), rgb);
            return (rgb.Red * .2126 + rgb.Green * .7152 + rgb.Blue * .0722) / 255.0;
        }

        private void incWhiteHueCount(int[] hueCounts, float intensity, ref int maxHueCount, ref int maxHue)
        {
            // Brighter achromatic pixels count more: intensity 0.9 adds 10, intensity 0.05 adds 1.
            hueCounts[WHITE_HUE_INDEX] += (int)(10 * (intensity + .1));
            m_hueNbPixels[WHITE_HUE_INDEX]++;
            m_intensityForHues[WHITE_HUE_INDEX] += intensity;

            if (hueCounts[WHITE_HUE_INDEX] > maxHueCount)
            {
                maxHueCount = hueCounts[WHITE_HUE_INDEX];
                maxHue = WHITE_HUE_INDEX;
            }
        }


    }
}
