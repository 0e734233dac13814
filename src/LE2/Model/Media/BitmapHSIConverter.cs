/*
 * Converts each bitmap published by a BitmapData into per-pixel hue, saturation and lightness
 * arrays, then raises its own DataChange for listeners such as BitmapColorAnalyser. The size is
 * fixed at construction and the source bitmap must keep it. Pixels are read as 24-bit data, copied
 * into a reused byte buffer, and written row by row, optionally with the rows reversed.
 */
using LE.Model.Color;
using System;
using System.Windows;

namespace LE2.Model.Media
{
    public class BitmapHSIConverter : IDisposable
    {
        public delegate void DataChangeHandler(BitmapHSIConverter converter);

        private BitmapData m_source;

        private int m_width;
        private int m_height;

        private byte[] m_data;
        double[] m_hues;
        double[] m_saturations;
        double[] m_intensities;
        private System.Drawing.Rectangle m_bitmapRect;
        private bool m_flipY;

        public BitmapHSIConverter(BitmapData source, bool flipY, int width, int height)
        {
            m_source = source;
            m_flipY = flipY;
            init(width,height);
            source.DataChange += source_DataChange;
        }

        private void init(int width, int height)
        {
            m_bitmapRect = new System.Drawing.Rectangle(0, 0, width, height);
            int areaSize = width * height;
            m_hues = new double[areaSize];
            m_saturations = new double[areaSize];
            m_intensities = new double[areaSize];
            m_width = width;
            m_height = height;
        }

        public int Width
        {
            get { return m_width; }
        }

        public int Height
        {
            get { return m_height; }
        }

        public bool FlipY
        {
            get { return m_flipY; }
            set { m_flipY = value; }
        }


        public double[] Hues
        {
            get { return m_hues; }
        }

        public double[] Saturations
        {
            get { return m_saturations; }
        }

        public double[] Intensities
        {
            get { return m_intensities; }
        }

        private void convert()
        {
            System.Drawing.Bitmap image = m_source.Bitmap;
            System.Drawing.Imaging.BitmapData srcData = image.LockBits(m_bitmapRect,
                        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int imageHeight = image.Height;
            int imageWith = image.Width;
            if (imageWith != m_width || imageHeight != m_height)
            {
                throw new Exception("The size has changed after init");
            }
            int size = Math.Abs(srcData.Stride) * image.Height;
            // The buffer is sized on the first conversion and reused, relying on the size check
            // above to keep later frames the same size.
            if (m_data == null)
            {
                m_data = new byte[size];
            }

            // The lock is released right after the copy, so the conversion loop works only on the
            // managed buffer.
            System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, m_data, 0, size);
            image.UnlockBits(srcData);
            int srcIndex = 0;
            int dstIndex = 0;
            for (int i = 0; i < imageHeight; i++)
            {
                int srcRowIndex = srcIndex;
                if (m_flipY)
                {
                    // With flipY, source row i goes to destination row height - i - 1: for width 4
                    // and height 3, row 0 starts at index 8.
                    dstIndex = imageWith * imageHeight - imageWith * (i + 1);
                }
                for (int j = 0; j < imageWith; j++)
                {
                    float h, s, l;
                    // 24-bit pixels are stored blue, green, red in memory, hence the reversed
                    // offsets.
                    ColorConverter.RGB2HSL(m_data[srcRowIndex + 2], m_data[srcRowIndex + 1], m_data[srcRowIndex], out h, out s, out l);
                    // Hue is rescaled from degrees to 0..100, so 180 degrees becomes 50; pixels
                    // too grey, dark or bright for a meaningful hue get double.MinValue instead.
                    double hue = (s > 0.07 && (l > 0.015 && l < 0.99)) ? h / 360.0 * 100.0 : double.MinValue;
                    // Values above 97, about 349 degrees, fold to 0 so reds near the wrap point
                    // join the reds at the start.
                    if (hue > 97)
                    {
                        hue = 0;
                    }
                    m_hues[dstIndex] = hue;
                    m_saturations[dstIndex] = s * 100.0;
                    m_intensities[dstIndex] = l * 100.0;
                    srcRowIndex += 3;
                    dstIndex++;
                }
                // Rows can be padded beyond width × 3 bytes, so the source index advances by the
                // stride, not by the pixel count.
                srcIndex += srcData.Stride;
            }
            if (DataChange != null)
            {
                DataChange(this);
            }
        }

        public event BitmapHSIConverter.DataChangeHandler DataChange;

        public void Dispose()
        {
            m_source.DataChange -= source_DataChange;
        }

        private void source_DataChange(BitmapData data)
        {
            convert();
        }
    }
}
