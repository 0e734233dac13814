/*
 * Turns percent values into DMX channel bytes and keeps one 512-slot universe buffer that fixtures
 * write into and a writer sends out. Three channel writers put a value either in one 8-bit slot or
 * in two slots as a 16-bit value, most significant byte first or last. DMXUniverse caches the
 * fixtures, attributes and outputs of its address space and rebuilds that cache when the space's
 * update counter changes. Each cycle is commit, then evaluate, then sendFrame. Any write marks the
 * buffer modified, and an unchanged buffer is still resent after a countdown.
 */
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using System.Collections.Generic;
using System.Linq;

namespace LE.Model
{
    public class DMXChannelWriter : IDMXChannelWriter
    {
        public void write(int channel, double value, IDMXBuffer dmx)
        {
            // The scaled value is rounded to nearest by adding 0.5 before the truncating cast,
            // e.g. 127.6 becomes 128.1 and then 128.
            byte v = (byte)(Constants.scaleFromPercentRange(value, 0, 255) + 0.5);
            dmx.setValue(channel, v);
        }

        public void writeBytes(int channel, byte v1, byte v2, byte v3, IDMXBuffer dmx)
        {
            dmx.setValues(channel, v1, v2, v3);
        }

        public int NbChannels
        {
            get
            {
                return 1;
            }
        }
    }


    public class DMXHiDefChannelWriter : IDMXChannelWriter
    {
        public void write(int channel, double value, IDMXBuffer dmx)
        {
            value = Constants.scaleFromPercentRange(value, 0, 65535);
            // The 16-bit value is split into two bytes: 1000 gives msb 1000 >> 8 = 3 and lsb the
            // low byte 232, since 3*256+232 = 1000.
            int intValue = (int)(value + 0.5);
            byte lsb = (byte)intValue;
            byte msb = (byte)(intValue >> 8);
            dmx.setValue(channel + 0, msb);
            dmx.setValue(channel + 1, lsb);
        }

        public void writeBytes(int channel, byte v1, byte v2, byte v3, IDMXBuffer dmx)
        {
            dmx.setValue(channel + 0, v1);
            dmx.setValue(channel + 1, 0);
            dmx.setValue(channel + 2, v2);
            dmx.setValue(channel + 3, 0);
            dmx.setValue(channel + 4, v3);
            dmx.setValue(channel + 5, 0);
        }

        public int NbChannels
        {
            get
            {
                return 2;
            }
        }
    }


    public class DMXHiDefLSBChannelWriter : IDMXChannelWriter
    {
        public void write(int channel, double value, IDMXBuffer dmx)
        {
            value = Constants.scaleFromPercentRange(value, 0, 65535);
            int intValue = (int)(value + 0.5);
            byte lsb = (byte)intValue;
            byte msb = (byte)(intValue >> 8);
            dmx.setValue(channel + 0, lsb);
            dmx.setValue(channel + 1, msb);
        }

        public void writeBytes(int channel, byte v1, byte v2, byte v3, IDMXBuffer dmx)
        {
            dmx.setValue(channel + 0, 0);
            dmx.setValue(channel + 1, v1);
            dmx.setValue(channel + 2, 0);
            dmx.setValue(channel + 3, v2);
            dmx.setValue(channel + 4, 0);
            dmx.setValue(channel + 5, v3);
        }

        public int NbChannels
        {
            get
            {
                return 2;
            }
        }
    }



    public class DMXUniverse : IDMXBuffer
    {
        public delegate void NameChangeHandler(DMXUniverse universe, string name);
        public event NameChangeHandler NameChange;

        public bool IncludeInUsedChannelsCount { get; set; } = true;
        /// <summary>
        /// Holds the address space UpdateCounter seen at the last updateFixtures call. commit
        /// compares against it to decide whether the cached arrays are stale.
        /// </summary>
        ulong m_addressSpaceLastUpdateCounter;
        protected List<Fixture> m_fixtures = new List<Fixture>();
        Attribute[] m_attributes = new Attribute[0];
        Output[] m_outputs = new Output[0];
        protected object m_lockObject;
        protected DMXUniverseAddressSpace m_addressSpace;

        protected bool m_isModified = true;
        /// <summary>
        /// Reload value for the force-send countdown, set to a quarter of the writer's
        /// FramesPerSecond.
        /// </summary>
        private int m_startCountdownBeforeForceSend;
        private int m_countdownBeforeForceSend;
        protected byte[] m_buffer = new byte[512];
        IDMXWriter m_writer;
        int m_id;
        string m_logicalId;


        public DMXUniverse(int id, string logicalId, IDMXWriter writer, object lockObject)
        {
            m_id = id;
            m_logicalId = logicalId;
            m_writer = writer;
            m_writer.NameChange += m_writer_NameChange;
            m_startCountdownBeforeForceSend = m_writer.FramesPerSecond / 4;
            m_countdownBeforeForceSend = m_startCountdownBeforeForceSend;
            m_lockObject = lockObject;
            m_addressSpace = new DMXUniverseAddressSpace(false, 512, lockObject);
        }

        /// <summary>
        /// Builds the universe on a DmxDevice.NullDMXWriter with the given name. No NameChange
        /// subscription is made here, so NameChange is never raised for such a universe.
        /// </summary>
        public DMXUniverse(int id, string logicalId, string writerName, bool allowAddressOverlap, object lockObject)
        {
            m_id = id;
            m_logicalId = logicalId;
            m_writer = new DmxDevice.NullDMXWriter(writerName);
            m_startCountdownBeforeForceSend = m_writer.FramesPerSecond / 4;
            m_countdownBeforeForceSend = m_startCountdownBeforeForceSend;
            m_lockObject = lockObject;
            m_addressSpace = new DMXUniverseAddressSpace(allowAddressOverlap, 512, lockObject);
        }

        public virtual string Group
        {
            get
            {
                return m_writer.Group;
            }
        }

        /// <summary>
        /// Returns a single part that covers the whole address space at offset 0, sized by
        /// AddressSpace.NbAddresses.
        /// </summary>
        public virtual List<LogicalPart> LogicalParts
        {
            get
            {
                var list = new List<LogicalPart>();
                var part = new LogicalPart(this, this.Name, 0);
                part.nbAddresses = AddressSpace.NbAddresses;
                list.Add(part);
                return list;
            }
        }

        public class LogicalPart {
            public DMXUniverse universe;
            public string name;
            public int addressOffset;
            public int nbAddresses = 512;

            public LogicalPart(DMXUniverse universe, string name, int addressOffset) {
                this.universe = universe;
                this.name = name;
                this.addressOffset = addressOffset;
            }

            /// <summary>
            /// The group is prefixed only when it is non-empty, so an ungrouped part shows its bare
            /// name.
            /// </summary>
            public override string ToString() {
                return universe.Group != "" ? (universe.Group + " " + name) : name;
            }
        }

        public string Name
        {
            get
            {
                return m_writer.Name;
            }
        }

        public int Id
        {
            get
            {
                return m_id;
            }
            protected set
            {
                m_id = value;
            }
        }

        public string LogicalId
        {
            get
            {
                return m_logicalId;
            }
        }

        /// <summary>
        /// Zeroes the buffer without setting m_isModified. The cleared frame goes out only once a
        /// later write, the force countdown or AlwaysSend triggers a send.
        /// </summary>
        public void clear()
        {
            for (int i = 0; i < m_buffer.Length; ++i)
                m_buffer[i] = 0;
        }

        public virtual void commit()
        {
            // The cached fixture, attribute and output arrays are rebuilt only when the address
            // space's counter has moved since the last rebuild.
            if (m_addressSpaceLastUpdateCounter != m_addressSpace.UpdateCounter)
                updateFixtures();
            foreach (var attribute in m_attributes)
            {
                attribute.commitValue();
            }
        }

        protected virtual void updateFixtures()
        {
            m_fixtures = new List<Fixture>(m_addressSpace.Fixtures);
            m_addressSpaceLastUpdateCounter = m_addressSpace.UpdateCounter;
            m_attributes = m_fixtures.SelectMany(f => f.Attributes).ToArray();
            m_outputs = m_fixtures.SelectMany(f => f.Outputs).ToArray();
        }

        public void evaluate()
        {
            // Outputs are evaluated before fixtures, and both write into this universe's buffer
            // through the IDMXBuffer interface.
            foreach (var output in m_outputs)
            {
                output.evaluate(this);
            }
            foreach (var fixture in m_fixtures)
            {
                fixture.evaluate(this);
            }
        }

        public void setValue(int channel, byte value)
        {
            m_isModified = true;
            m_buffer[channel] = value;
        }

        /// <summary>
        /// Writes three consecutive slots, so channel+2 must be below 512 or the array indexing
        /// throws.
        /// </summary>
        public void setValues(int channel, byte value, byte value2, byte value3)
        {
            m_isModified = true;
            m_buffer[channel] = value;
            m_buffer[channel+1] = value2;
            m_buffer[channel+2] = value3;
        }

        public virtual void sendFrame()
        {
            if (m_addressSpace.Fixtures.Count > 0)
            {
                // Trace with FramesPerSecond 40: the countdown reloads to 10. Each unmodified call
                // decrements it, reaching -1 on the 11th call, and the 12th call sends. When
                // CanSendFrame is false nothing is decremented or cleared, so the send is retried
                // on the next call.
                if (m_isModified || m_countdownBeforeForceSend < 0 || m_writer.AlwaysSend)
                {
                    if (m_writer.CanSendFrame)
                    {
                        doSendFrame();
                        m_isModified = false;
                        m_countdownBeforeForceSend = m_startCountdownBeforeForceSend;
                    }
                }
                else
                    --m_countdownBeforeForceSend;
            }
            else
                m_writer.stop();
        }

        protected virtual void doSendFrame()
        {
            m_writer.sendFrame(m_buffer);
        }

        public virtual void stop()
        {
            m_writer.stop();
        }

        public IDMXWriter DMXWriter
        {
            get
            {
                return m_writer;
            }
        }

        public DMXUniverseAddressSpace AddressSpace
        {
            get
            {
                return m_addressSpace;
            }
        }

        public override string ToString()
        {
            return Group + " " + Name;
        }

        /// <summary>
        /// The name passed in is ignored, and subscribers receive this.Name, which reads the
        /// writer's current Name.
        /// </summary>
        void m_writer_NameChange(IDMXWriter writer, string name)
        {
            if (this.NameChange != null)
                NameChange(this, this.Name);
        }
    }


}
