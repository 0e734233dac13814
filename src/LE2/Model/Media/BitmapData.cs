/*
 * Carries the current bitmap from a producer to its listeners: the producer sets Bitmap, then
 * calls fireDataChange, and subscribers read Bitmap inside the handler. DefaultBitmap holds a
 * still image that BitmapResizer draws when it attaches.
 */
namespace LE2.Model.Media
{
    public class BitmapData
    {
        public delegate void DataChangeHandler(BitmapData data);

        private System.Drawing.Bitmap m_bitmap;
        private System.Drawing.Bitmap m_defaultBitmap;

        public BitmapData(System.Drawing.Bitmap bitmap)
        {
            m_bitmap = bitmap;
        }

        public event BitmapData.DataChangeHandler DataChange;

        public void fireDataChange()
        {
            if (DataChange != null)
            {
                DataChange(this);
            }
        }

        public System.Drawing.Bitmap Bitmap
        {
            get { return m_bitmap; }
            set { m_bitmap = value; }
        }

        public System.Drawing.Bitmap DefaultBitmap
        {
            get { return m_defaultBitmap; }
            set { m_defaultBitmap = value; }
        }

    }
}
