/*
 * Listens for OSC packets on a background thread, bound to the selected network adapter's IP and
 * port, and turns each message into channel values, a formula change for an activation, speed or
 * slider item, or a feedback reply. There are 1024 channels, each with a scaled 0..100 value and
 * the raw value as received. A message whose address is in the mapping dictionary writes
 * consecutive channels starting at the mapping's channel. Addresses under /lj/osc/,
 * /lj/activations/, /lj/speeds/ and /lj/sliders/ are parsed by prefix instead. Formula functions
 * (osc, oscraw, osc.onreceived, __osc.channelReceivedPositiveValue) read the channels back, and
 * evaluate()/afterEvaluate() bracket each evaluation pass so "new value received" stays stable
 * within one pass. Settings, mappings and optionally the channel values are saved to and loaded
 * from XML.
 */
using LE.Model;
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;

namespace LE2.Model.OSC
{
    public class OSCInputManager : OSCManager
    {
        /// <summary>
        /// When true, save() writes both channel arrays; load() sets it to whether the file
        /// contained channelValues, and reset() turns it back on.
        /// </summary>
        public bool SaveChannelsToProjectFile { get; set; } = true;

        /// <summary>
        /// Parser function osc(channel) returning a channel's scaled value; only the one-argument
        /// form works, and every other arity throws.
        /// </summary>
        public class GetOSCInFunction : MTPARSERCOMLib.IMTFunction
        {
            OSCInputManager m_manager;

            #region IMTFunction Members

            public int isConstant()
            {
                // Reported as non-constant because the returned channel value changes as OSC
                // messages arrive.
                return 0;
            }

            public GetOSCInFunction(OSCInputManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // The cast truncates toward zero, so 3.9 reads channel 3 and -0.5 reads channel 0;
                // channels outside 0..1023 read as 0 in getValue.
                return m_manager.getValue((int)arg);
            }

            public double evaluate2(double universe, double address)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                // The {0} interpolates the literal 0, so the text reads "Channel from 0 to 1023".
                return $"Get a value received via OSC. Channel from {0} to {OSCInputManager.MAX_VALUES - 1}. You can specify the mapping in the OSC config panel.";
            }

            public string getHelpString()
            {
                return "osc(channel)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "osc";
            }

            #endregion
        }

        /// <summary>
        /// Parser function oscraw(channel) returning the channel's value exactly as received,
        /// before any mapping min/max scaling.
        /// </summary>
        public class GetOSCRawInFunction : MTPARSERCOMLib.IMTFunction
        {
            OSCInputManager m_manager;

            #region IMTFunction Members

            public int isConstant()
            {
                return 0;
            }

            public GetOSCRawInFunction(OSCInputManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Out-of-range channels read as 0 in getValueRaw, just as they do for the scaled
                // variant.
                return m_manager.getValueRaw((int)arg);
            }

            public double evaluate2(double universe, double address)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return $"Get a raw value (unscaled) received via OSC. Channel from {0} to {OSCInputManager.MAX_VALUES - 1}. You can specify the mapping in the OSC config panel.";
            }

            public string getHelpString()
            {
                return "oscRaw(channel)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "oscraw";
            }

            #endregion
        }

        /// <summary>
        /// Parser function that pulses 100 during the evaluation pass in which a channel first
        /// shows a new value, and returns 0 otherwise.
        /// </summary>
        public class GetOSCValueReceivedFunction : MTPARSERCOMLib.IMTFunction
        {
            OSCInputManager m_manager;

            #region IMTFunction Members

            public int isConstant()
            {
                return 0;
            }

            public GetOSCValueReceivedFunction(OSCInputManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // The answer comes from the counter snapshots taken by evaluate() and
                // afterEvaluate(), so it stays the same for the whole pass and drops back to 0 on
                // the next pass unless another message arrived.
                if (!m_manager.hasNewValueBeenReceived((int)arg))
                {
                    return 0;
                }

                return 100;
            }

            public double evaluate2(double universe, double address)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return $"Pulse when a new value has been received via OSC on the specified channel. Channel from {0} to {OSCInputManager.MAX_VALUES - 1}.";
            }

            public string getHelpString()
            {
                return "osc.onReceived(channel)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "osc.onreceived";
            }

            #endregion
        }

        /// <summary>
        /// Two-argument parser function that scans a channel range and returns the lowest channel
        /// that has a new value with a scaled value above 0, or -1 if none qualifies.
        /// </summary>
        public class GetOSCChannelPositiveValueReceivedFunction : MTPARSERCOMLib.IMTFunction
        {
            OSCInputManager m_manager;

            #region IMTFunction Members

            public int isConstant()
            {
                return 0;
            }

            public GetOSCChannelPositiveValueReceivedFunction(OSCInputManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // The one-argument form is accepted by the interface but always returns 0.
                return 0;
            }

            public double evaluate2(double firstChannel, double lastChannel)
            {
                // firstChannel is clamped into 0..1023, but lastChannel is only clamped from
                // above; for (5, 2000) the scan covers 5..1023, and a negative lastChannel makes
                // the loop run zero times and return -1.
                if (firstChannel < 0)
                {
                    firstChannel = 0;
                }
                if (firstChannel >= OSCInputManager.MAX_VALUES)
                {
                    firstChannel = OSCInputManager.MAX_VALUES - 1;
                }

                if (lastChannel >= OSCInputManager.MAX_VALUES)
                {
                    lastChannel = OSCInputManager.MAX_VALUES - 1;
                }

                // Bounds are truncated after clamping, so (1.7, 3.2) scans channels 1, 2 and 3.
                for (int channel = (int)firstChannel; channel <= (int)lastChannel; channel++)
                {
                    // Both conditions must hold: a pulse carrying 0 or a negative value is
                    // skipped, and so is a stale positive value.
                    if (m_manager.hasNewValueBeenReceived(channel) &&
                        m_manager.getValue(channel) > 0)
                    {
                        return channel;
                    }
                }

                return -1;
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new System.Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return $"Return the channel number with a positive value received. Channel from {0} to {OSCInputManager.MAX_VALUES - 1}.";
            }

            public string getHelpString()
            {
                return "__osc.channelReceivedPositiveValue(firstChannel, lastChannel)";
            }

            public int getNbArgs()
            {
                return 2;
            }

            public string getSymbol()
            {
                return "__osc.channelReceivedPositiveValue";
            }

            #endregion
        }

        /// <summary>
        /// Stores machine-level settings: adapter MAC, adapter IP and port. Without a selected
        /// adapter it writes back the preferred values read by loadPreferences, so an adapter that
        /// is currently unavailable is still remembered.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            node.setChildValue("networkAdapter", CurNetworkAdapter?.mac ?? m_preferredNetworkAdapterMAC);
            node.setChildValue("networkAdapterIP", CurNetworkAdapter?.ip ?? m_preferredNetworkAdapterIP);
            node.setChildValue("port", this.Port);
        }

        /// <summary>
        /// Stores project-level settings: port as a child element, feedback port and flag as
        /// attributes, each mapping as a "mapping2" child, and, if enabled, both channel arrays as
        /// bytes.
        /// </summary>
        public void save(XmlNode node)
        {
            node.setChildValue("port", this.Port);
            node.setAttribute("feedbackPort", FeedbackPort);
            node.setAttribute("sendFeedback", SendFeedback);

            Dictionary<string, AddressMapping> mappings = this.AddressMappings;
            // No "mappings" element is written when there are none; on load, a missing element
            // leaves the current mappings in place.
            if (mappings.Count > 0)
            {
                XmlNode mappingsNode = node.createChild("mappings");
                foreach (KeyValuePair<string, AddressMapping> pair in mappings)
                {
                    XmlNode mappingNode = mappingsNode.createChild("mapping2");
                    mappingNode.setChildValue("address", pair.Key);
                    mappingNode.setChildValue("channel", pair.Value.channel);
                    mappingNode.setChildValue("min", pair.Value.min);
                    mappingNode.setChildValue("max", pair.Value.max);
                    mappingNode.setChildValue("nbValues", pair.Value.nbValues);
                }
            }

            if (SaveChannelsToProjectFile)
            {
                // Each float becomes 4 bytes in the machine's byte order, so 1024 channels give
                // 4096 bytes; getFloatFromByteArray reverses this in load().
                node.setChildValue("channelValues", m_data.SelectMany(value => BitConverter.GetBytes(value)).ToArray());
                node.setChildValue("unscaledChannelValues", m_dataUnscaled.SelectMany(value => BitConverter.GetBytes(value)).ToArray());
            }
        }

        /// <summary>
        /// Raised at the end of load() and reset(), not by loadPreferences.
        /// </summary>
        public event EventHandler PreferencesChanged = null;
        /// <summary>
        /// Only stores values in fields and does not touch the receiver; setup() later uses the
        /// preferred MAC and IP to pick an adapter. A missing networkAdapter element clears the
        /// MAC, while a missing IP keeps the current one.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            m_port = node.getOptionalChildAsInt("port", m_port);
            m_preferredNetworkAdapterMAC = node.getOptionalChildAsString("networkAdapter", "");
            m_preferredNetworkAdapterIP = node.getOptionalChildAsString("networkAdapterIP", m_preferredNetworkAdapterIP);
        }

        /// <summary>
        /// Applies a project node: port, feedback settings, mappings and saved channel values, then
        /// raises PreferencesChanged.
        /// </summary>
        public void load(XmlNode node)
        {
            int port = node.getOptionalChildAsInt("port", m_port);
            // The Port setter restarts the receiver, so it is called only when the project's port
            // differs from the current one.
            if (port != m_port)
            {
                this.Port = port;
            }

            this.FeedbackPort = node.getOptionalAttributeAsInt("feedbackPort", this.FeedbackPort);
            this.SendFeedback = node.getOptionalAttributeAsBool("sendFeedback", this.SendFeedback);

            XmlNode mappings = node.getOptionalChild("mappings");
            if (mappings != null)
            {
                Dictionary<string, AddressMapping> addressMappings = new Dictionary<string, AddressMapping>();
                foreach (XmlNode child in mappings.ChildNodes)
                {
                    if (child.Name == "mapping2")
                    {
                        AddressMapping mapping = new AddressMapping();
                        mapping.Address = child.getMandatoryChildAsString("address");
                        mapping.channel = (int)child.getMandatoryChildAsDouble("channel");
                        // Entries whose channel is outside 0..1023 are dropped. A duplicate
                        // address makes Dictionary.Add throw, which ends the load after the port
                        // and feedback settings have already been applied.
                        if (mapping.channel >= 0 && mapping.channel < MAX_VALUES)
                        {
                            mapping.min = (float)child.getMandatoryChildAsDouble("min");
                            mapping.max = (float)child.getMandatoryChildAsDouble("max");
                            // nbValues is optional and keeps the AddressMapping default of 1 when
                            // absent.
                            mapping.nbValues = child.getOptionalChildAsInt("nbValues", mapping.nbValues);
                            addressMappings.Add(mapping.Address, mapping);

                            // Only mappings that are kept get handlers. Before the switch, the old
                            // mappings' handlers are detached, so edits to discarded objects no
                            // longer reach this manager.
                            mapping.ChannelChanged += Mapping_ChannelChanged;
                            mapping.AddressChanged += Mapping_AddressChanged;
                        }
                    }
                }
                // If the element exists but holds no valid entry, the current mappings are kept.
                if (addressMappings.Count > 0)
                {
                    foreach (var mapping in this.AddressMappings)
                    {
                        mapping.Value.ChannelChanged -= Mapping_ChannelChanged;
                        mapping.Value.AddressChanged -= Mapping_AddressChanged;
                    }

                    m_addressMappings = addressMappings;
                    // false tells listeners that the set of mappings changed, as opposed to true,
                    // which reports only a channel edit.
                    this.AddressMappingsChange?.Invoke(false);
                }
            }

            byte[] channelValues = node.getOptionalChildAsByteArray("channelValues", null);
            // A project without channelValues turns channel saving off, so saving that project
            // again keeps it without values.
            SaveChannelsToProjectFile = channelValues != null;
            if (channelValues != null)
            {
                float[] rawValues = getFloatFromByteArray(channelValues);
                // A stored array whose float count is not 1024 is ignored and the current values
                // stay.
                if (rawValues.Length == m_data.Length)
                {
                    m_data = rawValues;
                }
            }

            byte[] unscaledChannelValues = node.getOptionalChildAsByteArray("unscaledChannelValues", null);
            if (unscaledChannelValues != null)
            {
                float[] rawValues = getFloatFromByteArray(unscaledChannelValues);
                if (rawValues.Length == m_dataUnscaled.Length)
                {
                    m_dataUnscaled = rawValues;
                }
            }

            PreferencesChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Restores project defaults for feedback, channel saving, channel values and mappings. It
        /// does not change the port, feedback port or adapter, and does not stop the receiver.
        /// </summary>
        public void reset()
        {
            this.SendFeedback = false;
            this.SaveChannelsToProjectFile = true;
            this.m_data = new float[MAX_VALUES];
            this.m_dataUnscaled = new float[MAX_VALUES];

            foreach (var mapping in this.AddressMappings)
            {
                mapping.Value.ChannelChanged -= Mapping_ChannelChanged;
                mapping.Value.AddressChanged -= Mapping_AddressChanged;
            }

            m_addressMappings = new Dictionary<string, AddressMapping>();
            this.AddressMappingsChange?.Invoke(false);
            PreferencesChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Reinterprets each 4 bytes as one float, the inverse of the BitConverter.GetBytes call in
        /// save() on a machine with the same byte order.
        /// </summary>
        static float[] getFloatFromByteArray(byte[] bytes)
        {
            var floatValues = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, floatValues, 0, bytes.Length);
            return floatValues;
        }

        /// <summary>
        /// Keys are addresses, so a channel change needs no dictionary rebuild; listeners are only
        /// told with true.
        /// </summary>
        void Mapping_ChannelChanged(object sender, int channel)
        {
            this.AddressMappingsChange?.Invoke(true);
        }

        /// <summary>
        /// Runs from the AddressMapping.Address setter after the new address is stored. Throwing
        /// here makes the setter restore the old address and rethrow, so a rejected rename leaves
        /// both the mapping and the dictionary unchanged.
        /// </summary>
        void Mapping_AddressChanged(object sender, string oldAddress)
        {
            var mapping = sender as AddressMapping;
            if (mapping == null)
            {
                return;
            }

            // The setter returns early when the address is unchanged, so a hit here means another
            // mapping already owns the new address.
            if (m_addressMappings.ContainsKey(mapping.Address))
            {
                throw new ValidationException("Adress '" + mapping.Address + "' already used.", "");
            }
            else if (mapping.Address.Length == 0)
            {
                throw new ValidationException("Adress '" + mapping.Address + "' is empty.", "");
            }

            // The entry moves from the old key to the new one in a copy, which then replaces the
            // field. If the old key is not present, the copy is stored unchanged.
            var dico = new Dictionary<string, AddressMapping>(m_addressMappings);
            if (dico.Remove(oldAddress))
            {
                dico.Add(mapping.Address, mapping);
            }
            m_addressMappings = dico;
        }

        /// <summary>
        /// Loop flag for receiveThread; stop() sets it and start() clears it before creating the
        /// new thread.
        /// </summary>
        private volatile bool m_end = false;
        private OSCReceiver m_receiver = null;
        private Thread m_thread = null;

        /// <summary>
        /// Sets the end flag, closes the receiver, then waits up to 5 seconds for the receive
        /// thread before dropping both references. Exceptions are swallowed so that start() and the
        /// Port setter can call it unconditionally.
        /// </summary>
        public void stop()
        {
            m_end = true;
            try
            {
                if (m_receiver != null)
                {
                    m_receiver.Close();

                    m_thread.Join(5000);
                    m_thread = null;

                    m_receiver = null;
                }
            }
            catch
            {
            }
        }

        private NetworkAdapter m_networkAdapter = null;

        /// <summary>
        /// Assigning null or the current adapter does nothing. A different adapter reapplies the
        /// port, which starts or stops the receiver.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                if (value == null ||
                    this.m_networkAdapter == value)
                {
                    return;
                }

                m_networkAdapter = value;
                // The self-assignment runs the Port setter so the receiver rebinds to the new
                // adapter's IP.
                this.Port = this.Port;
            }
        }

        /// <summary>
        /// Used as the default for both the listening port and the feedback port.
        /// </summary>
        const int DEFAULT_PORT = 9001;
        private int m_port = DEFAULT_PORT;
        /// <summary>
        /// With an adapter selected, setting the port restarts the receiver if the adapter is
        /// connected; otherwise it stops the receiver and reports an error. With no adapter, only
        /// the value is stored, which is why loadPreferences writes m_port directly.
        /// </summary>
        public int Port
        {
            get { return m_port; }
            set
            {
                m_port = value;
                if (CurNetworkAdapter != null)
                {
                    if (m_networkAdapter.connected)
                    {
                        this.start();
                    }
                    else
                    {
                        this.stop();
                        this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                    }
                }
            }
        }

        private string m_preferredNetworkAdapterMAC = "";
        public string PreferredNetworkAdapterMAC
        { get { return m_preferredNetworkAdapterMAC; } }

        private string m_preferredNetworkAdapterIP = "0.0.0.0";
        public string PreferredNetworkAdapterIP
        { get { return m_preferredNetworkAdapterIP; } }

        /// <summary>
        /// Source of the grid and board lookups used by the activation, speed and slider messages.
        /// </summary>
        private IConsole m_console = null;
        public OSCInputManager(IConsole console)
        {
            m_console = console;
        }

        /// <summary>
        /// Picks the adapter closest to the preferred MAC and IP. A failure is reported through
        /// Status instead of being thrown, and a null result is ignored by the CurNetworkAdapter
        /// setter, so nothing starts.
        /// </summary>
        public void setup(List<NetworkAdapter> networkAdapters)
        {
            try
            {
                // recherche l'interface qui correspond le mieux à sa config
                this.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(networkAdapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception ex)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Unable to set network adapter", ex);
            }
        }

        private bool m_sendFeedback = false;
        /// <summary>
        /// The value is pushed to a live receiver right away; start() also copies it into each new
        /// receiver, so it survives restarts.
        /// </summary>
        public bool SendFeedback
        {
            get => m_sendFeedback;
            set
            {
                m_sendFeedback = value;
                if (m_receiver != null)
                {
                    m_receiver.SendFeedback = value;
                }
            }
        }
        private int m_feedbackPort = DEFAULT_PORT;
        public int FeedbackPort
        {
            get => m_feedbackPort;
            set
            {
                m_feedbackPort = value;
                if (m_receiver != null)
                {
                    m_receiver.FeedbackPort = value;
                }
            }
        }
        /// <summary>
        /// Stops any existing receiver first so only one socket and thread exist. m_end must be
        /// cleared after that stop, which sets it. If creating the receiver throws, m_receiver
        /// stays null and the error is reported.
        /// </summary>
        private void start()
        {
            try
            {
                this.stop();

                this.m_end = false;

                IPEndPoint receiverAddress = new IPEndPoint(System.Net.IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                m_receiver = new OSCReceiver(receiverAddress);
                m_receiver.SendFeedback = this.SendFeedback;
                m_receiver.FeedbackPort = this.FeedbackPort;

                // Clears an earlier error, such as a disconnected adapter, once binding has
                // succeeded.
                this.Status.clearError();

                m_thread = new Thread(this.receiveThread);
                m_thread.IsBackground = true;
                m_thread.Name = "OSCReceiver";
                m_thread.Start();
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A port already in use gets a specific message, since another service may hold
                // the same UDP port.
                if (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Port already in use.", "The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or OSC isn't using it.");
                }
                else
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Error setting network adapter.", ex);
                }
            }
            catch (Exception ex)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Error creating OSC client", ex);
            }
        }

        /// <summary>
        /// Runs on the background thread until m_end is set. A null packet is skipped. Any error is
        /// reported and the loop continues; a clean iteration clears the error again.
        /// </summary>
        private void receiveThread()
        {
            while (!m_end)
            {
                try
                {
                    OSCPacket packet = m_receiver.Receive();
                    if (packet != null)
                    {
                        this.processPacket(packet);
                    }
                    this.Status.clearError();
                }
                catch (ThreadAbortException)
                {
                    m_end = true;
                }
                catch (Exception ex)
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Error in the loop!", ex);
                }
            }
        }

        /// <summary>
        /// channelUpdated is true when only a mapping's channel changed, and false when mappings
        /// were added, removed or replaced.
        /// </summary>
        public delegate void AddressMappingsChangeHandler(bool channelUpdated);
        public event AddressMappingsChangeHandler AddressMappingsChange;

        /// <summary>
        /// Returns a copy, so changing the returned dictionary does not affect the manager,
        /// although the AddressMapping objects are shared.
        /// </summary>
        public Dictionary<string, AddressMapping> AddressMappings
        {
            get { return new Dictionary<string, AddressMapping>(m_addressMappings); }
        }

        /// <summary>
        /// Returns the first channel at or after startAt that no mapping uses as its start channel.
        /// Ranges covered by nbValues are not considered: with a mapping at 0 and nbValues 3, the
        /// result is 1. When every channel is taken, it returns 0.
        /// </summary>
        public int getNextFreeChannel(int startAt = 0)
        {
            int channel = startAt;
            while (channel < MAX_VALUES)
            {
                if (!m_addressMappings.Values.Any(m => m.channel == channel))
                {
                    return channel;
                }

                channel++;
            }

            return 0;
        }

        /// <summary>
        /// An address that is already mapped is replaced by the new mapping. The dictionary is
        /// copied, changed and reassigned rather than edited in place.
        /// </summary>
        public AddressMapping addAddressMapping(string address, int channel)
        {
            if (channel < 0 || channel >= MAX_VALUES)
            {
                throw new Exception("Invalid channel");
            }

            var addrDico = new Dictionary<string, AddressMapping>(m_addressMappings);

            AddressMapping mapping = new AddressMapping();
            mapping.Address = address;
            mapping.channel = channel;
            addrDico[address] = mapping;
            m_addressMappings = addrDico;
            // Handlers are attached only after Address is set, so that first assignment does not
            // run the duplicate and empty checks in Mapping_AddressChanged.
            mapping.ChannelChanged += Mapping_ChannelChanged;
            mapping.AddressChanged += Mapping_AddressChanged;

            // Once an address is mapped, it is removed from the ignored-messages list.
            if (m_ignoredMessages.ContainsKey(address))
            {
                var ignoredMessages = new Dictionary<string, IgnoredMessage>(m_ignoredMessages);
                ignoredMessages.Remove(address);
                m_ignoredMessages = ignoredMessages;
            }

            if (this.AddressMappingsChange != null)
            { this.AddressMappingsChange(false); }

            return mapping;
        }

        /// <summary>
        /// An unknown address does nothing and raises no event.
        /// </summary>
        public void removeAddressMapping(string address)
        {
            if (m_addressMappings.ContainsKey(address))
            {
                var mapping = m_addressMappings[address];
                mapping.ChannelChanged -= Mapping_ChannelChanged;
                mapping.AddressChanged -= Mapping_AddressChanged;

                var addrDico = new Dictionary<string, AddressMapping>(m_addressMappings);
                addrDico.Remove(address);
                m_addressMappings = addrDico;

                if (this.AddressMappingsChange != null)
                { this.AddressMappingsChange(false); }
            }
        }

        /// <summary>
        /// A bundle is unpacked recursively, element by element. A packet that is neither a bundle
        /// nor a message is dropped.
        /// </summary>
        private void processPacket(OSCPacket rawMsg)
        {
            if (rawMsg.IsBundle())
            {
                var items = rawMsg.Values;
                for (int i = 0; i < items.Count; i++)
                {
                    processPacket((OSCPacket)items[i]);
                }
                return;
            }

            OSCMessage msg = rawMsg as OSCMessage;
            if (msg == null)
            {
                return;
            }

            this.processMessage(msg);
        }

        /// <summary>
        /// An exact, case-sensitive mapping lookup runs first, so a mapped address overrides the
        /// built-in prefixes. The prefixes are then compared case-insensitively.
        /// sendMeAllMappedValues must be tested before the /lj/osc/ prefix it starts with,
        /// otherwise it would be parsed as a channel number and rejected.
        /// </summary>
        public void processMessage(OSCMessage msg)
        {
            // test : if there is an osc mapping for this address
            AddressMapping mapping;
            if (m_addressMappings.TryGetValue(msg.Address, out mapping))
            {
                int startChannel = mapping.channel;
                this.logMappedMessage(msg, startChannel);
                // nbValues follows the latest message's count and is used by sendAllMappedValuesTo
                // and getMappingAddressForIndex. A message with no numbers sets it to 0.
                if (mapping.nbValues != msg.numbers.Count)
                {
                    mapping.nbValues = msg.numbers.Count;
                }
                processOSCDataMessage(msg, startChannel, mapping.min, mapping.max);
            }
            // cas d'un message SendMeAllMappedValues
            else if (string.Equals(msg.Address, OSCMESSAGEADDRESS_SENDALLVALUES, StringComparison.OrdinalIgnoreCase))
            {
                if (this.SendFeedback)
                {
                    // The reply goes to the sender's IP address at the configured feedback port,
                    // not to the sender's source port.
                    var ip = new IPEndPoint(m_receiver.LastReceivedSender.Address, m_receiver.FeedbackPort);
                    this.logMessage($"Received {msg.Address}. Sending {m_addressMappings.Count} mapped values to port {m_receiver.FeedbackPort}.");
                    this.sendAllMappedValuesTo(ip);
                }
                else
                {
                    this.logMessageWithError(msg, "The osc feedback option is disabled. Enable it to send all mapped values.");
                }
            }
            // sinon c'est le standard LJ
            else if (msg.Address.StartsWith(OSCMESSAGEADDRESS_ACTIVATIONS, StringComparison.OrdinalIgnoreCase))
            {
                this.processOSCActivationMessage(msg);
            }
            else if (msg.Address.StartsWith(OSCMESSAGEADDRESS_SPEEDS, StringComparison.OrdinalIgnoreCase))
            {
                this.processOSCSpeedMessage(msg);
            }
            else if (msg.Address.StartsWith(OSCMESSAGEADDRESS_SLIDERS, StringComparison.OrdinalIgnoreCase))
            {
                this.processOSCSliderMessage(msg);
            }
            else if (msg.Address.StartsWith(OSCMESSAGEADDRESS, StringComparison.OrdinalIgnoreCase))
            {
                this.logMessage(msg);
                this.processOSCDataMessage(msg);
            }
            else
            {
                this.logIgnoredMessage(msg);
            }
        }
        const string OSCMESSAGEADDRESS = "/lj/osc/";
        const string OSCMESSAGEADDRESS_ACTIVATIONS = "/lj/activations/";
        const string OSCMESSAGEADDRESS_SPEEDS = "/lj/speeds/";
        const string OSCMESSAGEADDRESS_SLIDERS = "/lj/sliders/";
        public const string OSCMESSAGEADDRESS_SENDALLVALUES = "/lj/osc/sendMeAllMappedValues";

        /// <summary>
        /// Builds one bundle with one message per mapping, holding the raw values of its nbValues
        /// channels. Channels past 1023 are skipped, so a mapping at 1022 with nbValues 4 sends
        /// only two values.
        /// </summary>
        private void sendAllMappedValuesTo(IPEndPoint ip)
        {
            var bundle = new OSCBundle();

            foreach (var config in m_addressMappings)
            {
                OSCMessage outputMsg = new OSCMessage(config.Key);

                for (int offset = 0; offset < config.Value.nbValues; offset++)
                {
                    int index = config.Value.channel + offset;
                    if (index < m_dataUnscaled.Length)
                    {
                        outputMsg.Append(m_dataUnscaled[index]);
                    }
                }

                bundle.Append(outputMsg);
            }

            m_receiver.sendFeedback(bundle.BinaryData, ip);
        }

        /// <summary>
        /// The id is the address with the prefix text removed, so "/lj/activations/abc" looks up
        /// "abc".
        /// </summary>
        private void processOSCActivationMessage(OSCMessage msg)
        {
            var id = msg.Address.Replace(OSCMESSAGEADDRESS_ACTIVATIONS, "");
            var formula = m_console.GridManager.getActivationFormulaForActivableItemId(id);

            if (formula == null)
            {
                this.logMessageWithError(msg, "Cannot find the activation attribute with the id '" + id + "'");
                return;
            }

            this.processBaseFormula(formula, "Activation attribute " + id, msg);
        }

        private void processOSCSpeedMessage(OSCMessage msg)
        {
            var id = msg.Address.Replace(OSCMESSAGEADDRESS_SPEEDS, "");
            var formula = m_console.GridManager.getSpeedFormulaForActivableItemId(id);

            if (formula == null)
            {
                this.logMessageWithError(msg, "Cannot find the speed attribute with the id '" + id + "'");
                return;
            }

            this.processBaseFormula(formula, "Speed attribute " + id, msg);
        }

        private void processOSCSliderMessage(OSCMessage msg)
        {
            string sliderName = msg.Address.Replace(OSCMESSAGEADDRESS_SLIDERS, "");
            // Sliders are matched by name, case-insensitively; the first match is used.
            var formula = m_console.BoardManager.Users.FirstOrDefault(s => string.Equals(s.Name, sliderName, StringComparison.OrdinalIgnoreCase));

            if (formula == null)
            {
                this.logMessageWithError(msg, "Cannot find the global slider with the name '" + sliderName + "'");
                return;
            }

            this.processBaseFormula(formula, "Global slider " + sliderName, msg);
        }

        /// <summary>
        /// Numbers take priority: the first number switches the item to manual mode as a variable
        /// and becomes its value. Otherwise the first string becomes the formula expression. A
        /// message with neither is only logged as an error.
        /// </summary>
        private void processBaseFormula(BaseFormula formula, string itemName, OSCMessage msg)
        {
            if (msg.numbers.Any())
            {
                formula.InputModeData.Mode = FormulaInputModeType.manual;
                formula.ActAsVariable = true;
                formula.Value = msg.numbers.First();

                this.logMessage($"{itemName} value changed to {formula.Value}%");
                return;
            }

            var formulaExpression = msg.Values.FirstOrDefault(v => v is string) as string;
            if (formulaExpression == null)
            {
                this.logMessageWithError(msg, "No string value or number received for " + itemName);
                return;
            }

            try
            {
                // The mode switches to formula before compiling, so it stays switched even when
                // the expression fails and the error is logged.
                formula.InputModeData.Mode = FormulaInputModeType.formula;
                formula.ActAsVariable = false;
                formula.InputModeData.setData("formulaExpression", formulaExpression);
                // When the text is unchanged, recompile() is called so that re-sending the same
                // expression still compiles it again.
                if (formula.Formula == formulaExpression)
                {
                    formula.recompile();
                }
                else
                {
                    formula.Formula = formulaExpression;
                }

                this.logMessage($"{itemName} formula changed to " + formulaExpression);
            }
            catch (Exception ex)
            {
                this.logMessageWithError(msg, "Error in the formula for " + itemName + ", formula '" + formulaExpression + "': " + LE.View.ViewConstants.formatFormulaError(ex.Message));
            }
        }

        /// <summary>
        /// Parses the channel number after "/lj/osc/", so "/lj/osc/12" writes channel 12. A bad
        /// format sets the warning only if none is present, then logs every such message;
        /// out-of-range numbers are only logged.
        /// </summary>
        private void processOSCDataMessage(OSCMessage msg)
        {
            int index;
            string addressIndexString = msg.Address.Replace(OSCMESSAGEADDRESS, "");
            if (!int.TryParse(addressIndexString, out index))
            {
                if (!this.Status.HasWarnings)
                {
                    this.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Bad Format", "Some messages have bad format. See the monitor for more info.");
                }

                this.logMessageWithError(msg, $"Bad channel format. Expected a channel number between {0} and {MAX_VALUES - 1} after {OSCMESSAGEADDRESS} but got '{addressIndexString}'.");
                return;
            }

            if (index < 0 || index >= MAX_VALUES)
            {
                this.logMessageWithError(msg, $"Channel out of range. Expected a channel number between {0} and {MAX_VALUES - 1} after {OSCMESSAGEADDRESS} but got '{addressIndexString}'.");
                return;
            }

            // A 0..1 range counts as scaled, so plain /lj/osc/ values are converted from 0..1 to
            // 0..100, while the raw array keeps the value as sent.
            processOSCDataMessage(msg, index, 0, 1);
        }

        /// <summary>
        /// Writes successive numbers to successive channels starting at offset. Numbers past
        /// channel 1023 are dropped, but offset still advances. Each channel written gets its
        /// receive counter bumped.
        /// </summary>
        private void processOSCDataMessage(OSCMessage msg, int offset, float scaleMin, float scaleMax)
        {
            if (msg.numbers.Count > 0)
            {
                // No scaling is done when the range is already 0..100 or when min equals max; for
                // example, min 0 and max 100 store values as-is, while min 0 and max 127 convert
                // them.
                bool isScaled = !(scaleMin == 0 && scaleMax == 100) && scaleMax != scaleMin;

                foreach (float value in msg.numbers)
                {
                    if (offset >= 0 && offset < MAX_VALUES)
                    {
                        float scaledValue = value;
                        if (isScaled)
                        {
                            // Converts the value from the scaleMin..scaleMax range to 0..100.
                            scaledValue = (float)Constants.scaleNoRestrain(scaledValue, scaleMin, scaleMax, 0, 100);
                        }
                        m_data[offset] = scaledValue;
                        m_dataUnscaled[offset] = value;
                        m_receiveCounters[offset]++;
                    }

                    offset++;
                }
            }
            else
            {
                // Special case :
                // When u send a message without any values, we try to increment it
                // so we kind of "pulse" it.
                m_receiveCounters[offset]++;
            }
        }

        #region Console channels

        /// <summary>
        /// The number of channels with OSC address.
        /// It doesnt use the duration of the console (ex : for 512 channels of data it return 512)
        /// For OSC, this is limited to 1024 channels only.
        /// </summary>
        public const int MAX_VALUES = 1024;

        /// <summary>
        /// Scaled 0..100 values read by osc() and checked for being above 0 by
        /// __osc.channelReceivedPositiveValue.
        /// </summary>
        private float[] m_data = new float[MAX_VALUES];
        /// <summary>
        /// Values as received, read by oscraw() and sent back by sendAllMappedValuesTo.
        /// </summary>
        private float[] m_dataUnscaled = new float[MAX_VALUES];
        /// <summary>
        /// Counter scheme: m_receiveCounters is bumped on each write, evaluate() copies it into
        /// m_receiveBeforeEvaluateCounters, and afterEvaluate() copies that snapshot into
        /// m_receiveCountersAcks. With counter 5 and ack 4, a pass sees the channel as new; after
        /// afterEvaluate the ack is 5 and the next pass does not. Comparing with inequality still
        /// works when the int counters wrap.
        /// </summary>
        private int[] m_receiveCounters = new int[MAX_VALUES];
        private int[] m_receiveBeforeEvaluateCounters = new int[MAX_VALUES];
        private int[] m_receiveCountersAcks = new int[MAX_VALUES];
        private Dictionary<string, AddressMapping> m_addressMappings = new Dictionary<string, AddressMapping>();

        public double getValue(int index)
        {
            if (index < 0 || index >= MAX_VALUES)
            {
                return 0;
            }

            return m_data[index];
        }

        public double getValueRaw(int index)
        {
            if (index < 0 || index >= MAX_VALUES)
            {
                return 0;
            }

            return m_dataUnscaled[index];
        }

        /// <summary>
        /// Writes a scaled value and works out the raw one from the first mapping whose start
        /// channel equals index, converting from 0..100 back to that mapping's min..max. Other
        /// channels keep raw equal to value. The counter bump means osc.onreceived pulses as if the
        /// value had arrived by OSC.
        /// </summary>
        public void setValue(int index, double value)
        {
            if (index < 0 || index >= MAX_VALUES)
            {
                return;
            }

            m_data[index] = (float)value;

            double rawValue = value;
            var mapping = m_addressMappings.FirstOrDefault(m => m.Value.channel == index).Value;
            if (mapping != null)
            {
                bool isScaled = !(mapping.min == 0 && mapping.max == 100) && mapping.max != mapping.min;
                if (isScaled)
                {
                    rawValue = Constants.scaleNoRestrain(value, 0, 100, mapping.min, mapping.max);
                }
            }

            m_dataUnscaled[index] = (float)rawValue;

            m_receiveCounters[index]++;
        }

        /// <summary>
        /// Call before each evaluation pass; the snapshot keeps hasNewValueBeenReceived stable even
        /// if the receive thread bumps counters mid-pass.
        /// </summary>
        public void evaluate()
        {
            m_receiveCounters.CopyTo(m_receiveBeforeEvaluateCounters, 0);
        }

        /// <summary>
        /// Call after the pass, so every channel seen as new in that pass stops being new.
        /// </summary>
        public void afterEvaluate()
        {
            m_receiveBeforeEvaluateCounters.CopyTo(m_receiveCountersAcks, 0);
        }

        public bool hasNewValueBeenReceived(int index)
        {
            if (index < 0 || index >= MAX_VALUES)
            {
                return false;
            }

            return m_receiveBeforeEvaluateCounters[index] != m_receiveCountersAcks[index];
        }

        /// <summary>
        /// Finds the mapping whose channel..channel+nbValues-1 range contains index. Multi-value
        /// mappings get a 1-based suffix: "/fader" at channel 10 with nbValues 3 gives "/fader
        /// value 3" for index 12. With no match it returns "", and when ranges overlap the
        /// dictionary order decides.
        /// </summary>
        public string getMappingAddressForIndex(int index)
        {
            foreach (var config in m_addressMappings)
            {
                if (index >= config.Value.channel && index < config.Value.channel + config.Value.nbValues)
                {
                    string address = config.Key;
                    if (config.Value.nbValues > 1)
                    {
                        int offset = index - config.Value.channel;
                        address += string.Format(" value {0}", offset + 1);
                    }
                    return address;
                }
            }

            return "";
        }
        #endregion

        /// <summary>
        /// One address-to-channel mapping: min and max give the incoming range converted to 0..100,
        /// and nbValues is the number of consecutive channels. Assigning the channel field directly
        /// raises no event, whereas setChannel clamps the value and notifies.
        /// </summary>
        public class AddressMapping
        {
            public int channel = 0;

            private string m_address = string.Empty;
            public event EventHandler<string> AddressChanged = null;
            public string Address
            {
                get { return m_address; }
                set
                {
                    // An unchanged address raises no event, which Mapping_AddressChanged relies on
                    // to treat an existing key as a conflict.
                    if (this.Address == value)
                    {
                        return;
                    }

                    var oldValue = m_address;
                    m_address = value;
                    // If a handler throws, such as the manager's duplicate or empty check, the old
                    // address is restored before rethrowing, so the address stays equal to its
                    // dictionary key.
                    try
                    {
                        this.AddressChanged?.Invoke(this, oldValue);
                    }
                    catch
                    {
                        m_address = oldValue;
                        throw;
                    }
                }
            }

            public float min = 0;
            /// <summary>
            /// The default 0..1 range is converted to 0..100, the same as for /lj/osc/ addresses.
            /// </summary>
            public float max = 1;

            public event EventHandler<int> ChannelChanged = null;

            /// <summary>
            /// Clamps into 0..1023, so -3 becomes 0 and 2000 becomes 1023; the event fires even
            /// when the channel did not change.
            /// </summary>
            public void setChannel(int channel)
            {
                if (channel < 0)
                {
                    channel = 0;
                }
                else if (channel >= OSCInputManager.MAX_VALUES)
                {
                    channel = OSCInputManager.MAX_VALUES - 1;
                }

                this.channel = channel;


                ChannelChanged?.Invoke(this, channel);
            }

            public int nbValues = 1;  // the number of values/channels associated with this address
        }
    }
}
