/*
 * Drives MIDI note or CC output from a 2048-address byte buffer, where each block of
 * MidiManager.NB_NOTES addresses is one MIDI channel. sendFrame runs on the caller's thread: when
 * the buffer is flagged modified, it records peak note values and increments m_modifiedCounter,
 * then sets m_modifiedEvent. A background thread, started by updateFixtures only while fixtures
 * exist, wakes on that event and runs doWrite. doWrite sends a message only for addresses whose
 * value differs from m_lastBuffer. invalidateDMXBuffer makes m_lastBuffer differ for every fixture
 * address, which forces those addresses to be resent.
 */
using LE.Model.Fixtures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;


namespace LE.Model.Midi
{
    public class MidiDMXUniverse : DMXUniverse
    {
        /// <summary>
        /// Chooses between note and CC messages, and also picks the name suffix and display name
        /// passed to the base constructor.
        /// </summary>
        public enum MessageType
        {
            note,
            cc
        }

        MidiManager m_manager;
        MidiDMXUniverse.MessageType m_messageType;

        /// <summary>
        /// Volatile because the caller's thread and the write thread both read and write these
        /// fields.
        /// </summary>
        volatile Thread m_writeThread;
        volatile bool m_end = false;

        /// <summary>
        /// Value last sent for each address; doWrite sends only the addresses whose current value
        /// differs from it.
        /// </summary>
        byte[] m_lastBuffer;
        /// <summary>
        /// Allocated only for note universes. It holds the highest value seen since the last write,
        /// so that a note raised and lowered between two writes is still sent.
        /// </summary>
        byte[] m_maxNotesBuffer;

        /// <summary>
        /// Incremented once for each modified frame; doWrite copies it into m_writeCounter, so a
        /// mismatch means a write is still pending.
        /// </summary>
        volatile uint m_modifiedCounter;
        volatile uint m_writeCounter;
        AutoResetEvent m_modifiedEvent = new AutoResetEvent(false);

        const int NB_ADDRESSES = 2048;

        SubsystemStatus m_status = new SubsystemStatus();
        Stopwatch m_lastWriteTime = new Stopwatch();

        public MidiDMXUniverse(MidiManager manager, int id, Object lockObject, MidiDMXUniverse.MessageType messageType)
            :base( id, "MIDI" + messageType.ToString(), (messageType == MessageType.note)? "MIDI Note" : "MIDI CC", false, lockObject)
        {
            m_manager = manager;
            m_messageType = messageType;
            m_lastWriteTime.Start();

            m_buffer = new byte[NB_ADDRESSES];         
            m_lastBuffer = new byte[NB_ADDRESSES];
            if( m_messageType == MessageType.note)
            {
                m_maxNotesBuffer = new byte[NB_ADDRESSES];
            }

            m_addressSpace = new DMXUniverseAddressSpace(false, NB_ADDRESSES, lockObject);

            m_manager.DevicesChange += m_manager_DevicesChange;
        }

        public SubsystemStatus Status { get { return m_status; } }
        public override string Group { get { return Name;  } }

        /// <summary>
        /// Builds one part per MIDI channel, named C1, C2 and so on; channel index i starts at
        /// address i*NB_NOTES and spans NB_NOTES addresses.
        /// </summary>
        public override List<LogicalPart> LogicalParts
        {
            get
            {
                List<LogicalPart> parts = new List<LogicalPart>();
            
                for (int i = 0; i < MidiManager.NB_CHANNELS; i++)
                {
                    LogicalPart part = new LogicalPart(this, String.Format("C{0}", (i + 1)), i * MidiManager.NB_NOTES);
                    part.nbAddresses = MidiManager.NB_NOTES;
                    parts.Add(part);
                }
                return parts;
            }
        }

        protected override void updateFixtures()
        {
            base.updateFixtures();
            this.Status.clearError();

            if(m_fixtures.Count>0)
            {
                invalidateDMXBuffer();
                startWriteThread();
            }
            else
            {
                stopWriteThread();
            }
        }

        private void m_manager_DevicesChange()
        {
            invalidateDMXBuffer();
        }

        void invalidateDMXBuffer()
        {
            foreach( Fixture f in m_fixtures)
            {
                foreach( Output output in f.Outputs)
                {
                    for( int i = 0; i < output.NbChannels; i++)
                    {
                        int addr = output.DMXAddress + i;
                        // Adding 1 modulo 256 always yields a value different from the current
                        // one, even when the current value is 255 (which becomes 0), so the next
                        // doWrite resends the address.
                        m_lastBuffer[addr] = (byte)((m_buffer[addr] +1) %256);
                    }
                }
            }

            // Wakes the write thread so the forced resend happens without waiting for a modified
            // frame.
            m_modifiedEvent.Set();
        }

        public override void stop()
        {
            base.stop();
            stopWriteThread();
        }

 
        public override void sendFrame()
        {
            if( m_isModified)
            {
                if( m_messageType == MessageType.note)
                {
                    // Keeps the running maximum per address until doWrite consumes and clears it.
                    for( int i = 0; i < NB_ADDRESSES; i++)
                    {
                        if( m_buffer[i] > m_maxNotesBuffer[i])
                        {
                            m_maxNotesBuffer[i] = m_buffer[i];
                        }
                    }
                }
                m_modifiedCounter++;
                m_isModified = false;
            }

            // Also signals when a clipped write left m_writeCounter one behind, so the real values
            // follow the held peak.
            if( m_modifiedCounter != m_writeCounter)
            {
                m_modifiedEvent.Set();
            }
        }

        protected override void doSendFrame()
        {

        }

        void startWriteThread()
        {
            m_end = false;
            if( m_writeThread != null)
            {
                return;
            }
            m_writeThread = new Thread(() => { writeThread(); });
            m_writeThread.IsBackground = true;
            m_writeThread.Name = Name;
            m_writeThread.Start();            
        }

        void stopWriteThread()
        {
            m_end = true;
            if ( m_writeThread != null)
            {
                // Waits at most 5 seconds; the reference is cleared even if the thread has not
                // finished by then.
                m_writeThread.Join(5000);
                m_writeThread = null;
            }
        }

        private void writeThread()
        {
            while( !m_end)
            {
                // The 300 ms timeout lets the loop recheck m_end even when no signal arrives.
                if( m_modifiedEvent.WaitOne(300))
                {
                    if( !m_end)
                    {
                        doWrite();
                    }
                }
            }
        }

        void doWrite()
        {
            // Copied before the loop, so any frame modified during this write leaves the counters
            // unequal and triggers another write.
            m_writeCounter = m_modifiedCounter;

            bool notesHaveBeenClipped = false;
            for ( int i = 0; i < NB_ADDRESSES; i++)
            {
                byte b = m_buffer[i];

                if( m_messageType == MessageType.note)
                {
                    // If a higher value was held since the last write, that peak is sent instead.
                    // The peak is then reset to 0, so the next write sends the current value.
                    if( m_maxNotesBuffer[i] > b)
                    {
                        b = m_maxNotesBuffer[i];
                        notesHaveBeenClipped = true;
                    }
                    m_maxNotesBuffer[i] = 0;
                }
                

                if ( m_lastBuffer[i] != b)
                {
                    m_lastBuffer[i] = b;


                    // The address splits as ch*NB_NOTES + dataIndex; for example, address
                    // NB_NOTES+2 gives channel 1, note or controller 2.
                    int ch = i / MidiManager.NB_NOTES;
                    int dataIndex = i - (ch * MidiManager.NB_NOTES);

                    // Maps the byte range 0–255 onto the MIDI range 0–127; adding 0.5 before the
                    // int cast rounds to the nearest value instead of truncating.
                    int data = (int)(Constants.scale(b, 0, 255, 0, 127)+0.5);

                    if ( m_messageType == MessageType.note)
                    {                
                        m_manager.sendNote(ch, dataIndex, data);
                    }
                    else
                    {
                        m_manager.sendCC(ch, dataIndex, data);

                    }
                }
            }


            if( notesHaveBeenClipped)
            {
                // Leaving the counter one behind makes the next sendFrame signal again, so the
                // lower, unclipped values are written after the peak.
                m_writeCounter = m_modifiedCounter - 1;
            }
        }


    }
}
