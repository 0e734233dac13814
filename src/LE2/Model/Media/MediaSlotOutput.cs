/*
 * Turns the slot's current source into per-pixel hue, saturation and intensity arrays at a fixed
 * width and height. On construction and on each SourceChange from the slot it disposes the old
 * pipeline and, when the source has output, builds a BitmapResizer if the size differs and a
 * BitmapHSIConverter that reads from the resizer or directly from the source. getOutput hands out
 * the converter's arrays, or null when no pipeline exists. Subclasses can change when a resizer is
 * needed, act after the pipeline is built and extend cleanup.
 */
using System;

namespace LE2.Model.Media
{
    public class MediaSlotOutput:IDisposable
    {
        public enum OutputType
        {
            hues,
            saturations,
            intensities
        }
        public delegate void SourceChangeHandler(MediaSlotOutput slot);
        public event SourceChangeHandler SourceChange;

        private MediaSlot m_slot;
        private MediaSource m_source;
        private int m_width;
        private int m_height;
        private BitmapResizer m_resizer;
        private BitmapHSIConverter m_converter;
        /// <summary>
        /// Passed to the current resizer and reapplied to every new one, so the value survives
        /// source changes.
        /// </summary>
        private int m_maxFPS = -1;
        private bool m_isRunning = true;

        public MediaSlotOutput(MediaSlot slot,int width,int height)
        {
            this.m_slot = slot;
            this.m_width = width;
            this.m_height = height;

            // The pipeline is built from the slot's current source before subscribing to later
            // changes.
            afterSlotUpdate();

            m_slot.SourceChange += __source_SourceChange;
        }

        public bool IsRunning
        {
            get
            {
                return m_isRunning;
            }
            set
            {
                // The value is passed on to the current resizer, if any.
                m_isRunning = value;
                if(m_resizer != null)
                {
                    m_resizer.IsRunning = value;
                }
            }
        }

        public int MaxFPS
        {
            get
            {
                return m_maxFPS;
            }
            set
            {
                m_maxFPS = value;
                if(m_resizer != null)
                {
                    m_resizer.MaxFPS = value;
                }
            }
        }

        public MediaSource Source
        {
            get
            {
                return m_source;
            }
        }

        public int Width
        {
            get
            {
                return m_width;
            }
        }

        public int Height
        {
            get
            {
                return m_height;
            }
        }

        public double[] getOutput(OutputType type)
        {
            // The field is read once, so the null check and the returned arrays come from the same
            // converter; null is returned while there is no source output.
            BitmapHSIConverter converter = m_converter;
            if (converter == null)
            {
                return null;
            }

            switch (type)
            {
                case OutputType.hues:
                    return converter.Hues;

                case OutputType.saturations:
                    return converter.Saturations;

                case OutputType.intensities:
                    return converter.Intensities;
                default:
                    throw new Exception("Unknown media slot output type");
            }
        }

        private void __source_SourceChange(MediaSlot slot)
        {
            afterSlotUpdate();
        }

        /// <summary>
        /// A resizer is needed whenever either dimension differs, for example a 1920x1080 source
        /// feeding a 64x36 output.
        /// </summary>
        protected virtual  bool needToCreateAResizer(MediaSource source)
        {
            return source.Dimensions.Width != this.m_width || source.Dimensions.Height != this.m_height;
        }

        protected virtual void afterPipeObjectsCreated(BitmapData outputForConverter,BitmapHSIConverter converter)
        {
            // With a resizer, it is fed from the source output. Without one, an image source calls
            // fireDataChange once so the converter is told about the image data already present.
            if (m_resizer != null)
            {
                m_resizer.Source = m_source.Output;
            }
            else
            {
                if (m_source.Type == MediaSourceType.image)
                {
                    outputForConverter.fireDataChange();
                }
            }
        }

        protected BitmapResizer Resizer
        {
            get
            {
                return m_resizer;
            }
        }

        /// <summary>
        /// Rebuilds the whole pipeline from the slot's current source, cleaning the old one first;
        /// SourceChange fires even when nothing could be built.
        /// </summary>
        private void afterSlotUpdate()
        {
            m_source = m_slot.Source;

            clean();

            if (m_source != null && m_source.Output != null)
            {
                bool needToCreateAResizer = this.needToCreateAResizer(m_source);
                BitmapData outputForConverter = m_source.Output;
                if (needToCreateAResizer)
                {
                    BitmapResizer.Quality quality = BitmapResizer.Quality.low;
                    // Resize quality: video or live sources smaller than 300 in both dimensions
                    // get med, larger ones low; images get hi; other types keep low.
                    if (m_source.Type == MediaSourceType.video || m_source.Type==MediaSourceType.live)
                    {
                        if (m_source.Dimensions.Width < 300)
                        {
                            if (m_source.Dimensions.Height < 300)
                            {
                                quality = BitmapResizer.Quality.med;
                            }
                        }
                    }
                    else if (m_source.Type == MediaSourceType.image)
                    {
                        quality = BitmapResizer.Quality.hi;
                    }


                    m_resizer = new BitmapResizer(m_width, m_height, quality);
                    m_resizer.MaxFPS = m_maxFPS;
                    outputForConverter = m_resizer.Output;
                }

                // True for image, spout, NDI, gif and screen capture sources; the flag is passed
                // to the converter as given.
                bool useSource = m_source.Type == MediaSourceType.image 
                    || m_source.Type == MediaSourceType.spout 
                    || m_source.Type == MediaSourceType.ndi
                    || m_source.SubType == MediaSourceSubType.gif
                    || m_source.SubType == MediaSourceSubType.screenCapture;

                m_converter = new BitmapHSIConverter(outputForConverter, useSource, m_width, m_height);
                afterPipeObjectsCreated(outputForConverter, m_converter);
            }

           

            if (this.SourceChange!=null) this.SourceChange(this);
        }

        /// <summary>
        /// Called by MediaSlot.releaseOutput when the last reference goes; it stops listening to
        /// the slot and frees the pipeline.
        /// </summary>
        public void Dispose()
        {
            if (m_slot != null)
            {
                m_slot.SourceChange -= __source_SourceChange;
            }
            clean();
        }

        /// <summary>
        /// Disposes the converter, then the resizer, and clears both fields so getOutput returns
        /// null and the IsRunning and MaxFPS setters stop forwarding.
        /// </summary>
        protected virtual void clean()
        {
            if (m_converter != null)
            {
                m_converter.Dispose();
                m_converter = null;
            }
            if (m_resizer != null)
            {
                m_resizer.Dispose();
                m_resizer = null;
            }
        }

    }
}
