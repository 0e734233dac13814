/*
 * Holds a ring of per-frame value grids for the simulation: one frame is current, and values for
 * later frames are written at an offset deltaPos ahead of it. Each frame is a flat array indexed
 * by y * width + x, and cells holding double.MinValue count as unset, so the add and max
 * operations take the incoming value outright the first time. incHistoryPos clears the frame just
 * consumed and advances, and the ring grows on demand when a write reaches past its end. Frame
 * arrays come from, and return to, a static pool shared by all instances under a lock.
 */
using System;
using System.Collections.Generic;

namespace LE2.Model.Grid
{
    public sealed class GridSimulationResultBuffer
    {
        private int m_historyCount;
        /// <summary>
        /// Pool of released frame arrays shared by every instance; an array here may be longer than
        /// a given grid's width * height, since any array that is large enough is accepted.
        /// </summary>
        private static List<double[]> m_resusableHistories = new List<double[]>();
        private List<double[]> m_squareHistories = new List<double[]>();
        private double[] m_curHistoryBuffer;
        /// <summary>
        /// Index of the current frame in m_squareHistories; m_curHistoryBuffer must be kept
        /// pointing at that same entry.
        /// </summary>
        private int m_curHistoryPos;
        private readonly int m_width;
        private readonly int m_height;

        public GridSimulationResultBuffer(int width, int height)
        {
            m_width = width;
            m_height = height;
            // Must run before resetHistoryPos, which reads element 0 of the list.
            increaseHistorySize(1);
            resetHistoryPos();
        }

        public static void reset()
        {
            m_resusableHistories = new List<double[]>();
        }

        /// <summary>
        /// New frames are inserted at the current index, which pushes the current frame and its
        /// successors back, and the index moves with them. Existing frames therefore keep their
        /// offsets, and the new ones become the furthest ahead. Example: with count 4 and current
        /// index 2, adding 2 frames gives count 6, current index 4, and new frames at offsets 4 and
        /// 5. m_curHistoryBuffer is borrowed to clear each new frame and then restored.
        /// </summary>
        private void increaseHistorySize(int nbFrames)
        {
            var curBuffer = m_curHistoryBuffer;

            for (int i = 0; i < nbFrames; i++)
            {
                var history = getHistoryBuffer(m_width, m_height);
                m_squareHistories.Insert(m_curHistoryPos, history);
                m_curHistoryPos++;
                m_curHistoryBuffer = history;
                resetCurHistory();
            }

            m_historyCount = m_squareHistories.Count;
            m_curHistoryBuffer = curBuffer;
        }

        public void onDelete()
        {
            releaseHistoryBuffer();
        }

        public double getCurrentValue(int x, int y)
        {
            return m_curHistoryBuffer[indexFromXY(x, y)];
        }

        public void copyBufferTo(double [,] buffer)
        {
            // Copies width * height doubles in memory order, so a [height, width] array receives
            // buffer[y, x]; on a longer pooled array, only the first width * height cells are
            // copied.
            Buffer.BlockCopy(m_curHistoryBuffer, 0, buffer, 0, m_width * m_height * sizeof(double));
        }

        public void copyFrom(double[] buffer)
        {
            // Throws only when the source is longer than the current frame; a shorter source fills
            // just the leading cells and leaves the rest as they were.
            if (buffer.Length > m_curHistoryBuffer.Length)
                throw new Exception("The buffer to be copied to the result buffer must be the same size");
            Buffer.BlockCopy(buffer, 0, m_curHistoryBuffer, 0, buffer.Length * sizeof(double));
        }

        /// <summary>
        /// An offset past the end grows the ring by ten frames beyond what is needed, e.g. count 5
        /// with deltaPos 7 adds 12 frames, giving 17.
        /// </summary>
        public void addHistoryValue(int x, int y, int deltaPos, double value)
        {
            // if the history isn't enough big, increase it
            if (deltaPos >= m_historyCount)
                increaseHistorySize(deltaPos - m_historyCount + 10);

            // The modulo wraps the offset around the ring, starting from the current position.
            double [] historyBuffer = m_squareHistories[(m_curHistoryPos + deltaPos) % m_historyCount];

            int pos = indexFromXY(x, y);
            ref double candidate = ref historyBuffer[pos];
            // An unset cell takes the value; a cell already set accumulates it.
            if (candidate == double.MinValue)
                candidate = value;
            else
                candidate += value;
        }

        public void setHistoryValueIfGreater(int x, int y, int deltaPos, double value)
        {
            // if the history isn't enough big, increase it
            if (deltaPos >= m_historyCount)
                increaseHistorySize(deltaPos - m_historyCount + 10);

            double [] historyBuffer = m_squareHistories[(m_curHistoryPos + deltaPos) % m_historyCount];
            
            int pos = indexFromXY(x, y);
            ref double candidate = ref historyBuffer[pos];
            // An unset cell takes the value; otherwise the larger value is kept.
            if (candidate == double.MinValue || value > candidate)
                candidate = value;
        }

        public void setCurrentValue(int x, int y, double value)
        {
            int pos = indexFromXY(x, y);
            m_curHistoryBuffer[pos] = value;
        }

        public void addCurrentValue(int x, int y, double value)
        {
            int pos = indexFromXY(x, y);
            ref double candidate = ref m_curHistoryBuffer[pos];
            if (candidate == double.MinValue)
                candidate = value;
            else
                candidate += value;
        }

        public void setCurrentValueIfGreater(int x, int y, double value)
        {
            int pos = indexFromXY(x, y);
            ref double candidate = ref m_curHistoryBuffer[pos];
            if (candidate == double.MinValue || value > candidate)
                candidate = value;
        }

        public void addCurrentValuesOrderedByXY(double[] values)
        {
            var histoBuffer = m_curHistoryBuffer;
            // Only a longer input throws; values are laid out like the frame, at index y * width +
            // x.
            if (values.Length > histoBuffer.Length)
                throw new Exception("The buffers must be of the same length");
            for (int i = 0; i < values.Length; i++)
            {
                ref double candidate = ref histoBuffer[i];
                // An unset cell takes the incoming value even when that value is also unset; a
                // cell already set ignores unset inputs, so double.MinValue is never added into a
                // real sum.
                if (candidate == double.MinValue)
                {
                    candidate = values[i];
                }
                else
                {
                    if (values[i] != double.MinValue)
                        candidate += values[i];
                }
            }
        }

        /// <summary>
        /// Clearing before advancing leaves the consumed frame blank, so after the move it can
        /// serve again as the frame furthest ahead (offset count - 1).
        /// </summary>
        public void incHistoryPos()
        {
            resetCurHistory();
            m_curHistoryPos = (m_curHistoryPos + 1) % m_historyCount;
            m_curHistoryBuffer = m_squareHistories[m_curHistoryPos];
        }

        /// reset the current history buffer
        private void resetCurHistory()
        {
            // Clears the whole array, including any cells beyond width * height on a longer pooled
            // array.
            var buffer = m_curHistoryBuffer;
            for(int i=0;i<buffer.Length;i++)
                buffer[i] = double.MinValue;
        }

        public void resetAllHistories()
        {
            // The guard skips the reset when onDelete has already emptied the list, since
            // resetHistoryPos reads element 0.
            if (m_squareHistories.Count > 0)
            {
                for (int i = 0; i < m_squareHistories.Count; i++)
                {
                    m_curHistoryBuffer = m_squareHistories[i];
                    resetCurHistory();
                }
                resetHistoryPos();
            }
        }

        private void resetHistoryPos()
        {
            m_curHistoryPos = 0;
            m_curHistoryBuffer = m_squareHistories[0];
        }

        private double[] getHistoryBuffer(int width, int height)
        {
            // Reuses a pooled array when one is large enough and otherwise allocates a new one;
            // the callers then clear it before use.
            double[] buffer = findSuitableBuffer(width, height);
            if(buffer == null)
                buffer = new double[width * height];
            return buffer;
        }

        private double[] findSuitableBuffer(int width, int height)
        {
            // First fit: takes and removes the first pooled array that holds at least width *
            // height cells, not the one closest in size, and returns null when none qualifies.
            lock (m_resusableHistories)
            {
                bool found=false;
                int pos=0;
                foreach (var r in m_resusableHistories)
                {
                    if (r.Length >= width * height)
                    {
                        found = true;
                        break;
                    }
                    pos++;
                }
                if (found)
                {
                    var ret = m_resusableHistories[pos];
                    m_resusableHistories.RemoveAt(pos);
                    return ret;
                }
                return null;
            }
        }

        private void releaseHistoryBuffer()
        {
            // Hands every frame back to the shared pool and empties this instance's list, which
            // leaves the buffer with no frames afterwards.
            lock (m_resusableHistories)
            {
                m_resusableHistories.AddRange(m_squareHistories);
                m_squareHistories.Clear();
            }
        }

        private int indexFromXY(int x, int y)
        {
            return y * m_width + x;
        }
    }
}
