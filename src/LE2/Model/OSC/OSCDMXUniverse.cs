/*
 * Maps each fixture of a DMX universe to an OSC float message and sends the changed ones through
 * an OSCTransmitter bound to the chosen network adapter. It also sends up to 512 addressable extra
 * outputs. updateFixtures rebuilds one message per fixture, in fixture order, inside a bundle.
 * commit flags the messages whose fixtures have modified attributes, and sendFrame sends only when
 * something is flagged. Extra outputs are filled through setExtraOutputValues and carry their own
 * NeedToSend flag, which is cleared after each send. Setting the port or network adapter recreates
 * the transmitter, and transmitter and send failures are recorded in Status.
 */
using LE.Model;
using LE.Model.Fixtures;
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Model.OSC
{
	public class OSCDMXUniverse : LE.Model.DMXUniverse
	{
        /// <summary>
        /// Number of extra output slots; the constructor creates exactly this many, and
        /// getExtraOutput rejects indices outside 0..511.
        /// </summary>
        public const int NB_EXTRA_OUTPUTS = 512;
        /// <summary>
        /// Capacity passed to each extra output's OSCFloatsMessage.
        /// </summary>
        public const int MAX_OUTPUT_VALUES = 16;
        public const int NB_VALUES = NB_EXTRA_OUTPUTS;

        /// <summary>
        /// Set when any extra output changed since the last frame; computeIsModified folds it into
        /// m_isModified and sendFrame clears it.
        /// </summary>
        private bool                        m_isExtraOutputValuesModified;
        private OSCManager                  m_manager;
        private LE.Model.NetworkAdapter     m_networkAdapter;
        private OSCTransmitter              m_transmitter;
        private List<ExtraOutputValue>      m_extraOutputValues = new List<ExtraOutputValue>();
        /// <summary>
        /// When true, doSendFrame sends to the adapter's broadcast address instead of
        /// m_destinationIp.
        /// </summary>
        private bool                        m_broadcast         = true;
        private bool                        m_useBundles        = true;
        private string                      m_destinationIp     = "127.0.0.1";
        private int                         m_port              = 9002;
        private SubsystemStatus             m_status            = new SubsystemStatus();
        /// <summary>
        /// Rebuilt together with m_fixtureMessages by updateFixtures; index i of m_fixtureMessages
        /// belongs to fixture i of m_fixtures.
        /// </summary>
        private OSCBundle                   m_fixtureBundle     = new OSCBundle();
        private List<OSCFloatsMessage>      m_fixtureMessages   = new List<OSCFloatsMessage>();
        /// <summary>
        /// Stored without a leading slash because doSendFrame builds addresses as "/" + prefix +
        /// "/" + DMX address.
        /// </summary>
        private string                      m_prefix            = "lj/osc"; 

        /// <summary>
        /// Wraps one OSC float message with its own change detection, so the message is only marked
        /// for sending when its value count or values differ from what it last held.
        /// </summary>
        public class ExtraOutputValue
		{
            private OSCFloatsMessage m_message = new OSCFloatsMessage(MAX_OUTPUT_VALUES);
			public ExtraOutputValue(string address)
			{
                // New slots start silent; only a setValues call that changes something marks them
                // for sending.
                m_message.NeedToSend    = false;
                m_message.Address       = address;
			}

            public string Address {
                get {
                    return m_message.Address;
                }
                set {
                    if (value == m_message.Address) {
                        return;
                    }
                    m_message.Address = value;
                }
            }

            /// <summary>
            /// Copies values into the message as floats and returns true if the count or any value
            /// differs. Example: a slot holding [0.5] that is given [0.5, 1.0] changes
            /// NbValidNumbers from 1 to 2 and returns true; given [0.5] again, it returns false and
            /// leaves NeedToSend as it was.
            /// </summary>
            public bool setValues(double[] values)
            {
                bool modified = false;
                if (m_message.NbValidNumbers != values.Length) {
                    m_message.NbValidNumbers = values.Length;  
                    modified = true;
                }

                List<float> list = m_message.numbers;
                // The loop is also bounded by the message's number list, so entries beyond that
                // list's length are not written.
                for(int i = 0; i < Math.Min(values.Length, m_message.numbers.Count); i++) {
                    float v = (float)values[i];
                    if (v != list[i]) {
                        list[i] = v;
                        modified = true;
                    }
                }
                if (modified) {
                    // NeedToSend is only raised here; doSendFrame lowers it after sending.
                    m_message.NeedToSend = true;
                }
                return modified;
            }

            public OSCFloatsMessage Message {
                get {
                    return m_message;
                }
            }
        }

        /// <summary>
        /// Creates all 512 extra output slots with default addresses; no transmitter exists until a
        /// network adapter is assigned.
        /// </summary>
        public OSCDMXUniverse(OSCManager manager,int id, object lockObject):base(id, "OSC", "OSC", false, lockObject)
		{       
            m_manager                   = manager;
            for(int i = 0; i < NB_EXTRA_OUTPUTS; i++) {
                m_extraOutputValues.Add(new ExtraOutputValue(defaultExtraOutputAddress(i)));
            }
		}

		/// <summary>
		/// Restores every extra output address to its default; stored values and send flags are
		/// left untouched.
		/// </summary>
		public void reset()
		{
            for(int i = 0; i < NB_EXTRA_OUTPUTS; i++) {
                getExtraOutput(i).Address = defaultExtraOutputAddress(i);
            }
		}

		public void setId(int id)
		{
            Id = id;
		}

		public static string defaultExtraOutputAddress(int channel)
		{
            // Example: channel 3 yields "/lj/extra3".
            return string.Format("/lj/extra{0}",channel);
		}

		public string Prefix
		{
			get {
                return m_prefix;
            }
			set {
                m_prefix = value;
            }
		}

		public string DestinationIp
		{
			get {
                return m_destinationIp;
            }
			set {
                m_destinationIp = value;
            }
		}

		public bool Broadcast
		{
			get {
                return m_broadcast;
            }
			set {
                m_broadcast = value;
            }
		}

		public bool UseBundles
		{
			get {
                return m_useBundles;
            }
			set {
                m_useBundles = value;
            }
		}

		public LE.Model.NetworkAdapter CurNetworkAdapter
		{
            get {
                return m_networkAdapter;
            }
            set {
                // Null is ignored, and so is the adapter already in use, so selecting it again
                // does not rebuild the transmitter.
                if (value==null || m_networkAdapter == value) {
                    return;
                }
                m_networkAdapter = value;
                // Assigning the port to itself runs its setter, which recreates the transmitter on
                // the new adapter's IP.
                Port = Port;
            }
        }

        public int Port
        {
            get {
                return m_port;
            }
            /// Happens when clicking the up/down arrow control 
            /// we also set CurNetworkAdapter after the port so that SystemControl.Port is set first.
            set {
                // The port is stored even when no adapter is set, and it is used only as the
                // destination port in Send; the transmitter is created from the adapter address
                // alone.
                m_port  = value;
                if (CurNetworkAdapter == null) {
                    return;
                }
                try {
                    /// Dispose current transmitter before creating a new one
                    m_transmitter?.Close();
                    m_transmitter = null;
                    // A disconnected adapter leaves m_transmitter null, so doSendFrame sends
                    // nothing until the port or adapter is set again.
                    if (CurNetworkAdapter.connected) {
                        m_transmitter = new OSCTransmitter(IPAddress.Parse(CurNetworkAdapter.ip));
                        m_status.clearError();
                    }
                    else {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_OSC, "Network adapter " + CurNetworkAdapter.ip + " is disconnected.", "");
                    }
                }
                catch (SocketException se) {
                    // An address-in-use error gets its own message naming the port; other socket
                    // errors keep the exception as detail.
                    if (se.SocketErrorCode == SocketError.AddressAlreadyInUse) {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_OSC, "Port already in use.", "The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or TUIO isn't using it.");
                    }
                    else {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_OSC, "Error creating OSC network server.", se);
                    }
                    m_transmitter = null;
                }
                catch (Exception ex) {
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_OSC, "Error creating OSC output.", ex);
                    m_transmitter = null;
                }
            }
        }

        public ExtraOutputValue getExtraOutput(int index)
        {
            // Out-of-range indices return null instead of throwing, which setExtraOutputValues
            // relies on to ignore bad channels.
            if(index<0 || index >= NB_EXTRA_OUTPUTS) {
                return null;
            }
            return m_extraOutputValues[index];
        }

        public void setExtraOutputValues(int channel, Double[] values)
        {
            ExtraOutputValue oav = getExtraOutput(channel);
            // Only an actual change marks the universe dirty, so repeating identical values
            // produces no extra frame.
            if (oav!=null && oav.setValues(values)) {
                m_isExtraOutputValuesModified = true;
            }
        }

        public SubsystemStatus Status {
            get {
                return m_status;
            }
        }

        /// <summary>
        /// Flags the modified fixture messages before the base commit runs.
        /// </summary>
        public override void commit()
        {
            computeIsModified();
            base.commit();
        }

        /// <summary>
        /// For each fixture, marks its message as needing a send and sets m_isModified if any
        /// attribute reports IsModified. It relies on updateFixtures having built one message per
        /// fixture in the same order. Changes to extra outputs also mark the universe modified.
        /// </summary>
        private void computeIsModified()
        {
            int fixtureIndex    = 0;
            foreach (Fixture fixture in m_fixtures) {
                bool needToSend = false;
                foreach(Attribute attr in fixture.Attributes) {
                    if (attr.IsModified) {
                        needToSend = true;
                        m_isModified = true;
                        break;
                    }
                }
                // Assigned on every commit, so a fixture that is unmodified this frame has its
                // flag lowered even if it was raised before.
                m_fixtureMessages[fixtureIndex].NeedToSend = needToSend;
                fixtureIndex++;
            }
            m_isModified    |= m_isExtraOutputValuesModified;
        }

        /// <summary>
        /// Rebuilds the bundle and message list from scratch, then swaps both fields.
        /// </summary>
        protected override void updateFixtures()
        {
            base.updateFixtures();
            if(m_transmitter!=null) {
                Status.clearError();
            }
            OSCBundle bundle                    = new OSCBundle();
            List<OSCFloatsMessage> messages     = new List<OSCFloatsMessage>();
            foreach (Fixture fixture in m_fixtures) {
                // Each message is sized to the fixture's attribute count, because doSendFrame
                // indexes it by attribute position.
                OSCFloatsMessage message    = new OSCFloatsMessage(fixture.Attributes.Count);
                bundle.Append(message);
                messages.Add(message);
            }
            // Both collections are built locally and assigned at the end, so doSendFrame sees
            // either the old list or the new one, and its count check catches a mismatch between
            // fixtures and messages.
            m_fixtureBundle                 = bundle;
            m_fixtureMessages               = messages;
            if(m_transmitter!=null) {
                // Forces the next sendFrame to run after a rebuild, but only when a transmitter
                // exists.
                m_isModified                = true;
            }
        }

        public override void sendFrame()
        {
            // Both flags are cleared after the call even if doSendFrame returned early or caught
            // an error, so a frame is not attempted again until something changes.
            if(m_isModified) {
                doSendFrame();
                m_isModified                      = false;
                m_isExtraOutputValuesModified     = false;
            }
        }

		protected override void doSendFrame()
		{
            // The fields are copied to locals because updateFixtures and the Port setter can
            // replace them while a send is in progress.
            OSCTransmitter transmitter = m_transmitter;
            if (transmitter==null) {
                return;
            }
            List<Fixture> fixtures = m_fixtures;
            List<OSCFloatsMessage> messages = m_fixtureMessages;

            /// We don't want to lock here. If the number of fixtures don't match, it means that
            /// an update happened as we were trying to commit.
            /// We will commit next frame. updateFixtures is called on the main thread so updating
            /// both collections should be safe.
            if(fixtures.Count != messages.Count) {
                return;
            }

            int i    = 0;
            bool isMessagesModified = false;
            foreach(Fixture fixture in fixtures) {
                // Only messages flagged by computeIsModified are recomputed; the rest keep their
                // previous numbers.
                if(messages[i].NeedToSend)
				{
                    List<float> numbers = messages[i].numbers;
                    bool messageModified = false;
                    int j= 0;
                    foreach (Attribute attr in fixture.Attributes ) {
                        // Each attribute value goes through Constants.scale with ranges 0..100 and
                        // 0..1 before it is compared with the stored float.
                        float v = (float)Constants.scale(attr.Value, 0, 100, 0, 1);
                        if (numbers[j] != v) {
                            messageModified = true;
                        }
                        numbers[j] = v;
                        j++;
                    }
                    // The flag now means the values differ from the previous ones, which the
                    // per-packet path below checks.
                    messages[i].NeedToSend      = messageModified;
                    if(messageModified) {
                        // Example: prefix "lj/osc" and DMX address 12 give "/lj/osc/12"; the
                        // address is rebuilt on each send, so prefix changes take effect.
                        messages[i].Address     = "/" + Prefix + "/" + fixture.DMXAddress;
                        m_manager.logMessage(messages[i]);
                        isMessagesModified      = true;
                    }
                }
                i++;
            }
            try {
                string destIp = m_destinationIp;
                // Broadcast mode and loopback adapters both use the adapter's broadcast address;
                // otherwise m_destinationIp is the target.
                if (Broadcast || m_networkAdapter.type==System.Net.NetworkInformation.NetworkInterfaceType.Loopback) {
                    destIp = m_networkAdapter.broadcastIp;
                }
                if(isMessagesModified) {
                    // Bundle mode passes the whole fixture bundle to Send; the other branch sends
                    // only the messages whose NeedToSend is set.
                    if (m_useBundles) {
                        transmitter.Send(m_fixtureBundle, destIp, m_port);
                    }
                    else {
                        foreach (OSCPacket packet in m_fixtureBundle.Values) {
                            if(packet.NeedToSend) {
                                transmitter.Send(packet, destIp, m_port);
                            }
                        }
                    }
                }
                // Extra outputs are always sent as separate messages, whatever the bundle mode and
                // whether or not any fixture changed, and each one is unflagged once sent.
                foreach(ExtraOutputValue eov in m_extraOutputValues) {
                    if(eov.Message.NeedToSend) {
                        m_manager.logMessage(eov.Message);
                        transmitter.Send(eov.Message, destIp, m_port);
                        eov.Message.NeedToSend = false;
                    }       
                }
                Status.clearError();
            }
            catch(Exception ex) {
                // Any failure is recorded in Status instead of being passed to the caller.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR_CLASS_OSC, "Error sending OSC messages", ex);
            }
        }
	}
}
