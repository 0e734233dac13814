/*
 * Models a named, timed action that drives chosen channels of a fixture to fixed percentages, with
 * XML persistence. NbChannels grows or shrinks a list of ChannelAction slots whose Offset equals
 * their list index. Each slot reports IsUsed changes back to its owner. The owner recomputes
 * whether any slot is used and raises IsUsedChange only when that answer flips. execute walks the
 * slots in order and writes each used one to address plus its offset.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Xml;


namespace LE2.Model.Fixtures.Capabilities
{
    public class FixtureAction
    {
        public delegate void IsUsedChangeHandler();

        /// <summary>
        /// One channel slot of an action. Its offset is fixed at construction and it keeps a back
        /// reference to the owning action, which it notifies.
        /// </summary>
        public class ChannelAction
        {
            private int m_offset;
            private bool m_isUsed;
            private double m_percent;
            private FixtureAction m_action;

            public ChannelAction(int offset, FixtureAction action)
            {
                m_offset = offset;
                m_action = action;
            }

            public int Offset => m_offset;

            public bool IsUsed
            {
                get => m_isUsed;
                set
                {
                    // Returning early on an unchanged value keeps the owner from recomputing and
                    // possibly re-raising for no-op assignments.
                    if (m_isUsed == value)
                    {
                        return;
                    }
                    m_isUsed = value;
                    m_action.onChannelIsUsedChange(this);
                }
            }

            public double Percent { get => m_percent; set => m_percent = value; }
        }

        /// <summary>
        /// Raised only when the action moves between having no used channel and having at least
        /// one.
        /// </summary>
        public event IsUsedChangeHandler IsUsedChange;

        /// <summary>
        /// Index equals Offset, because NbChannels appends slots numbered from the old count.
        /// </summary>
        private List<ChannelAction> m_channels = new List<ChannelAction>();
        /// <summary>
        /// New actions default to a 5-second duration and blocking.
        /// </summary>
        private double m_duration = 5.0;
        private bool m_isUsed;
        private bool m_isBlocking = true;
        private string m_name;
        private bool m_isDangerous;

        /// <summary>
        /// Only used channels get a "channel" element, but nbChannels is stored so load can rebuild
        /// the unused slots. For example, four slots with only offset 2 used give nbChannels="4"
        /// and a single channel element with offset 2.
        /// </summary>
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "name", Name);
            XmlHelpers.setAttribute(node, "duration", Duration);
            XmlNode channelsNode = XmlHelpers.createChild(node, "channels");
            XmlHelpers.setAttribute(channelsNode, "nbChannels", NbChannels);

            foreach (ChannelAction channel in m_channels)
            {
                if (!channel.IsUsed)
                {
                    continue;
                }
                XmlNode channelNode = XmlHelpers.createChild(channelsNode, "channel");
                XmlHelpers.setAttribute(channelNode, "offset", channel.Offset);
                XmlHelpers.setAttribute(channelNode, "percent", channel.Percent);
            }
        }

        public void load(XmlNode node)
        {
            // Clearing first makes the NbChannels setter rebuild every slot as a fresh, unused
            // ChannelAction rather than keep old state.
            m_channels.Clear();
            Name = XmlHelpers.getMandatoryAttributeAsString(node, "name");
            Duration = XmlHelpers.getMandatoryAttributeAsDouble(node, "duration");
            XmlNode channelNode = XmlHelpers.getMandatoryChild(node, "channels");
            NbChannels = XmlHelpers.getMandatoryAttributeAsInt(channelNode, "nbChannels");

            foreach (XmlNode channelChildNode in channelNode.ChildNodes)
            {
                // Whitespace, comments and unknown elements among the children are skipped.
                if (channelChildNode.Name != "channel")
                {
                    continue;
                }
                int channelOffset = XmlHelpers.getMandatoryAttributeAsInt(channelChildNode, "offset");
                // Offsets must fall in [0, nbChannels). Anything else aborts the load with the
                // slot list already partly rebuilt.
                if (channelOffset < 0 || channelOffset >= NbChannels)
                {
                    throw new Exception("Action channel offset out of bound");
                }
                // Setting IsUsed here goes through onChannelIsUsedChange, so IsUsedChange can fire
                // while loading.
                m_channels[channelOffset].IsUsed = true;
                m_channels[channelOffset].Percent = XmlHelpers.getMandatoryAttributeAsDouble(channelChildNode, "percent");
            }
            // The cached flag is assigned directly at the end, and this assignment raises no
            // event.
            m_isUsed = computeIsUsed();
        }

        public string Name { get => m_name; set => m_name = value; }

        /// <summary>
        /// Cached value kept current by onChannelIsUsedChange and load, not recomputed on read.
        /// </summary>
        public bool isUsed => m_isUsed;

        private bool computeIsUsed()
        {
            foreach (ChannelAction channel in m_channels)
            {
                if (channel.IsUsed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Neither isDangerous nor IsBlocking is written by save or read by load.
        /// </summary>
        public bool isDangerous { get => m_isDangerous; set => m_isDangerous = value; }

        public double Duration { get => m_duration; set => m_duration = value; }
        public bool IsBlocking { get => m_isBlocking; set => m_isBlocking = value; }

        public int NbChannels
        {
            get
            {
                return m_channels.Count;
            }
            set
            {
                if (NbChannels == value)
                {
                    return;
                }
                // Growing appends slots whose offsets continue from the current count, e.g. going
                // from 2 to 4 adds offsets 2 and 3.
                if (value > NbChannels)
                {
                    for (int i = NbChannels; i < value; i++)
                    {
                        m_channels.Add(new ChannelAction(i, this));
                    }
                }
                else
                {
                    // Shrinking drops slots from the end, so the remaining offsets stay equal to
                    // their indexes.
                    while (NbChannels > value)
                    {
                        m_channels.RemoveAt(m_channels.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Percent is scaled to the 0-255 range and the byte cast truncates any fraction. Unused
        /// slots still advance offset, so channel positions stay fixed.
        /// </summary>
        public void execute(int address, IDMXBuffer dmx)
        {
            int offset = 0;
            foreach (ChannelAction channel in m_channels)
            {
                if (channel.IsUsed)
                {
                    dmx.setValue(address + offset, (byte)(Constants.scaleFromPercentRange(channel.Percent, 0, 255)));
                }
                offset++;
            }
        }

        /// <summary>
        /// Returns the live list, so callers changing it bypass NbChannels and the offset
        /// numbering.
        /// </summary>
        public List<ChannelAction> Channels => m_channels;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Called by a slot after its IsUsed changes. The whole list is rescanned, and subscribers
        /// hear only about transitions of the aggregate flag.
        /// </summary>
        public void onChannelIsUsedChange(ChannelAction channel)
        {
            bool used = computeIsUsed();
            if (m_isUsed == used)
            {
                return;
            }
            m_isUsed = used;
            if (IsUsedChange != null)
            {
                IsUsedChange();
            }
        }
    }
}
