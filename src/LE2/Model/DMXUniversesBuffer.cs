/*
 * Holds one 512-byte channel block per DMX universe in a rectangular byte array; writers copy raw
 * blocks in under a lock and readers fetch single channels by universe and address.
 */
using System;

namespace LE2.Model
{
    public class DMXUniversesBuffer
    {
        private int m_nbUniverses;
        /// <summary>
        /// Indexed [universe, address]; rows are contiguous, so universe u starts at byte u * 512.
        /// </summary>
        private byte[,] m_buffer;

        //Lock object used to serialize writes to the data buffer
        private object m_lockObject = new object();

        public DMXUniversesBuffer(int nbUniverses)
        {
            m_nbUniverses = nbUniverses;
            m_buffer = new Byte[nbUniverses, 512];
        }

        //Return the number of universes
        public int NbUniverses { get { return m_nbUniverses; } }

        public void write(int universe, byte[] data, int offset, int length)
        {
            // Caps a copy at one universe, e.g. 600 bytes become 512.
            if (length > 512)
            {
                length = 512;
            }
            lock (m_lockObject)
            {
                // For universe 2 the copy starts at byte 1024 of the flat buffer.
                System.Buffer.BlockCopy(data, offset, m_buffer, universe * 512, length);
            }
        }

        public byte value(int universe, int address)
        {
            // Out-of-range universes or addresses read as 0 instead of throwing.
            if (universe < 0 || universe >= m_nbUniverses || address < 0 || address > 511)
            {
                return 0;
            }
            return m_buffer[universe, address];
        }
    }
}
