/*
 * Coordinates two ArtnetServer instances that share one status. The input server is given the DMX
 * input buffer; it receives universes and announces the subscribed ones. The output server is
 * given no buffer; it sends the frame's universes and holds the hand-entered nodes. The node lists
 * of both servers are merged for display, and removals go to both because a node may sit in
 * either. Project settings are written by save and read back by load after a reset, while adapter
 * and port choices go through savePreferences and loadPreferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LE.Model;

namespace LE2.Model.Artnet
{
    /// <summary>
    /// Art-Net as the program uses it: an input server (ArtDmx of 16 universes of the input subnet into the DMX input
    /// buffer) and an output server (128 universes from the output subnet on), each on its own adapter and port; the node
    /// list; the settings saved with the project (subnets, options, subscriptions, manual nodes) and with the preferences
    /// (adapters and ports).
    /// </summary>
    public class ArtnetManager
    {
        public const int NB_INPUT_UNIVERSES = 16;
        public const int NB_OUTPUT_UNIVERSES = 128;

        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly ArtnetServer m_inputServer, m_outputServer;

        public event EventHandler PreferencesChanged;

        public ArtnetManager(DMXUniversesBuffer inputBuffer)
        {
            m_inputServer = new ArtnetServer(m_status, inputBuffer);
            m_outputServer = new ArtnetServer(m_status, null);
        }

        public ArtnetServer InputServer { get { return m_inputServer; } }
        public ArtnetServer OutputServer { get { return m_outputServer; } }
        public SubsystemStatus Status { get { return m_status; } }

        public int InputSubnet
        {
            get { return m_inputServer.InputSubnet; }
            set { m_inputServer.InputSubnet = value; }
        }

        public int OutputSubnet
        {
            get { return m_outputServer.OutputSubnet; }
            set { m_outputServer.OutputSubnet = value; }
        }

        /// <summary>The nodes of both servers, the output server's first (one per IP).</summary>
        public List<ArtnetServer.ArtnetServerNode> ServerNodes
        {
            get
            {
                var nodes = m_outputServer.ServerNodes;
                // The output server returns a fresh copy, so adding to it leaves the server's own
                // list untouched. An input node whose IP already appears is left out, so a device
                // known to both servers shows once.
                nodes.AddRange(m_inputServer.ServerNodes.Where(n => !nodes.Any(o => o.ip == n.ip)));
                return nodes;
            }
        }

        public void refreshServerNodes()
        {
            m_inputServer.refreshServerNodes();
            m_outputServer.refreshServerNodes();
        }

        /// <summary>A node entered by hand: the output server sends it its universes.</summary>
        public void addNode(ArtnetServer.ArtnetServerNode node)
        {
            node.isAManualEntry = true;
            m_outputServer.addNode(node);
        }

        public void removeNode(ArtnetServer.ArtnetServerNode node)
        {
            m_outputServer.removeNode(node);
            m_inputServer.removeNode(node);
        }

        public void modifyNode(ArtnetServer.ArtnetServerNode node)
        {
            // A node missing from the output server's list, such as one detected by the input
            // server, is moved there first so that the edited node receives output.
            if (!m_outputServer.isValidNode(node))
            {
                m_inputServer.removeNode(node);
                m_outputServer.addNode(node);
            }
            m_outputServer.modifyNode(node);
        }

        public bool isInputUniverseActive(int universe) { return m_inputServer.isUniverseActive(universe); }
        public bool isOutputUniverseActive(int universe) { return m_outputServer.isUniverseActive(universe); }

        public bool isInputUniverseSubscribed(int universe)
        {
            // This locks on the list itself, the same object the input server locks when it builds
            // its poll reply.
            lock (m_inputServer.SubscribedUniverses) return m_inputServer.SubscribedUniverses.Contains(universe);
        }

        /// <summary>False when subscribing would pass the ports of one ArtPollReply.</summary>
        public bool setInputUniverseSubscribed(int universe, bool subscribed)
        {
            var list = m_inputServer.SubscribedUniverses;
            lock (list)
            {
                // Removing always returns true, and so does subscribing a universe already listed.
                // Only a new universe beyond MAX_PORTS entries is refused.
                if (!subscribed) list.Remove(universe);
                else if (!list.Contains(universe))
                {
                    if (list.Count >= ArtnetServer.MAX_PORTS) return false;
                    list.Add(universe);
                }
            }
            return true;
        }

        public void start(List<NetworkAdapter> adapters)
        {
            m_inputServer.start(adapters);
            m_outputServer.start(adapters);
        }

        public void stop()
        {
            m_inputServer.stop();
            m_outputServer.stop();
        }

        /// <summary>The frame's universes are sent.</summary>
        public void evaluate()
        {
            // Only the ArtSync goes out here, and only when the output server has it switched on
            // and has sent something since the last one.
            m_outputServer.sendSyncPacket();
        }

        public void reset()
        {
            InputSubnet = 0;
            OutputSubnet = 0;
            m_outputServer.AlwaysSend = false;
            m_outputServer.SendArtSync = false;
            lock (m_inputServer.SubscribedUniverses) m_inputServer.SubscribedUniverses.Clear();
            // ServerNodes is a copy, so nodes can be removed while looping over it. Detected nodes
            // stay.
            foreach (var node in ServerNodes.Where(n => n.isAManualEntry)) removeNode(node);
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void save(XmlNode node)
        {
            node.setAttribute("inputSubnet", InputSubnet);
            node.setAttribute("outputSubnet", OutputSubnet);
            node.setAttribute("alwaysSend", m_outputServer.AlwaysSend);
            node.setAttribute("sync", m_outputServer.SendArtSync);
            XmlNode subscribed = node.createChild("subscribedUniverses");
            lock (m_inputServer.SubscribedUniverses)
            {
                // Each subscription becomes a universe child with an id attribute, which load
                // reads back.
                foreach (int universe in m_inputServer.SubscribedUniverses) subscribed.createChild("universe").setAttribute("id", universe);
            }
            XmlNode nodes = node.createChild("nodes");
            foreach (var n in ServerNodes.Where(n => n.isAManualEntry))
            {
                XmlNode child = nodes.createChild("node");
                child.setAttribute("name", n.longName);
                child.setAttribute("ip", n.ip);
                // An empty list is written as an empty string, which load turns back into an empty
                // list, meaning every universe.
                child.setAttribute("universes", string.Join(",", n.universes));
            }
        }

        public void load(XmlNode node)
        {
            // Resetting first keeps the subscriptions and manual nodes of the previous project
            // from adding to the loaded ones.
            reset();
            InputSubnet = node.getOptionalAttributeAsInt("inputSubnet", 0);
            OutputSubnet = node.getOptionalAttributeAsInt("outputSubnet", 0);
            m_outputServer.AlwaysSend = node.getOptionalAttributeAsBool("alwaysSend", false);
            m_outputServer.SendArtSync = node.getOptionalAttributeAsBool("sync", false);
            XmlNode subscribed = node.getOptionalChild("subscribedUniverses");
            if (subscribed != null)
            {
                // This goes through setInputUniverseSubscribed, so ids beyond the first MAX_PORTS
                // distinct ones are not added.
                foreach (XmlNode child in subscribed.ChildNodes) setInputUniverseSubscribed(child.getMandatoryAttributeAsInt("id"), true);
            }
            XmlNode nodes = node.getOptionalChild("nodes");
            if (nodes != null)
            {
                foreach (XmlNode child in nodes.ChildNodes)
                {
                    var n = new ArtnetServer.ArtnetServerNode
                    {
                        longName = child.getOptionalAttributeAsString("name", ""),
                        ip = child.getMandatoryAttributeAsString("ip"),
                    };
                    // "3,17" gives universes 3 and 17. A missing or empty attribute gives none, so
                    // the node takes every universe. An entry that isn't a number makes int.Parse
                    // throw.
                    n.universes.AddRange(child.getOptionalAttributeAsString("universes", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                    addNode(n);
                }
            }
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void savePreferences(XmlNode node)
        {
            savePreferences(node.createChild("input"), m_inputServer);
            savePreferences(node.createChild("output"), m_outputServer);
        }

        private static void savePreferences(XmlNode node, ArtnetServer server)
        {
            // The adapter in use takes precedence; before one is chosen, the stored preference is
            // written back unchanged.
            node.setChildValue("networkAdapter", server.CurNetworkAdapter?.mac ?? server.PreferredNetworkAdapterMAC);
            node.setChildValue("networkAdapterIP", server.CurNetworkAdapter?.ip ?? server.PreferredNetworkAdapterIP);
            node.setChildValue("port", server.Port);
        }

        public void loadPreferences(XmlNode node)
        {
            loadPreferences(node.getOptionalChild("input"), m_inputServer);
            loadPreferences(node.getOptionalChild("output"), m_outputServer);
        }

        private static void loadPreferences(XmlNode node, ArtnetServer server)
        {
            // A missing section leaves that server's preferences as they are. Missing children
            // fall back to an empty adapter and DEFAULT_PORT.
            if (node == null) return;
            server.setPreferences(node.getOptionalChildAsString("networkAdapter", ""), node.getOptionalChildAsString("networkAdapterIP", ""),
                node.getOptionalChildAsInt("port", ArtnetServer.DEFAULT_PORT));
        }
    }
}
