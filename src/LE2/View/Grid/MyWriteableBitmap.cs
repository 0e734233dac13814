/*
 * Wraps a WriteableBitmap with a managed byte buffer in the same layout. Callers draw BGRA pixels
 * into Data, four bytes per pixel at offset y * Stride + x * 4, then commit copies all or part of
 * the buffer into the bitmap.
 */
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;

namespace LE2.View.Grid
{
    public class MyWriteableBitmap
    {

        private Int32Rect m_rect;
        private int m_stride;
        private byte[] m_data;
        private WriteableBitmap m_bitmap;

        public MyWriteableBitmap(int width, int height)
        {
            m_bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            m_stride = m_bitmap.BackBufferStride;
            // Sized from the bitmap's own stride, so the rows in Data line up with the bitmap's
            // rows.
            int dataSize = m_stride * m_bitmap.PixelHeight;
            m_data = new byte[dataSize];
            m_rect = new Int32Rect(0, 0, width, height);
        }


        public int Width
        {
            get { return m_rect.Width; }
        }

        public int Height
        {
            get { return m_rect.Height; }
        }
        public WriteableBitmap Bitmap
        {
            get { return m_bitmap; }
        }

        public byte[] Data
        {
            get { return m_data; }
        }

        public int Stride
        {
            get { return m_stride; }
        }

        public void commit()
        {
            m_bitmap.WritePixels(m_rect, m_data, m_stride, 0, 0);
        }

        public void commit(Int32Rect r)
        {
            // The same rectangle is read from Data and written at the same position in the bitmap,
            // so only that region is copied.
            m_bitmap.WritePixels(r, m_data, m_stride, r.X, r.Y);
        }

    }


}
