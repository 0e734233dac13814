/*
 * Adds a colour analyser to a media slot output. The analyser is built on the HSI converter when
 * the base class creates its pipe objects, and it is disposed in clean() before the base cleanup
 * runs.
 */
namespace LE2.Model.Media
{
    /// <summary>
    /// A slot output that feeds a colour analyser (overall colour and 3x3 regions of the slot's media).
    /// </summary>
    public class ColorAnalyserMediaSlotOutput : MediaSlotOutput
    {
        private BitmapColorAnalyser m_colorAnalyser;

        public ColorAnalyserMediaSlotOutput(MediaSlot slot, int width, int height)
            : base(slot, width, height)
        {
        }

        public BitmapColorAnalyser ColorAnalyser
        {
            get { return m_colorAnalyser; }
        }

        protected override void afterPipeObjectsCreated(BitmapData outputForConverter, BitmapHSIConverter converter)
        {
            // Built on the converter the base class hands in, so ColorAnalyser stays null until
            // the pipe objects exist.
            m_colorAnalyser = new BitmapColorAnalyser(converter);
            base.afterPipeObjectsCreated(outputForConverter, converter);
        }

        protected override void clean()
        {
            // The null check keeps clean() harmless when it runs before the pipe objects exist or
            // runs twice.
            if (m_colorAnalyser != null)
            {
                m_colorAnalyser.Dispose();
                m_colorAnalyser = null;
            }
            base.clean();
        }
    }
}
