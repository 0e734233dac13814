/*
 * Receives TUIO object and cursor events over UDP and keeps the latest state of each in fixed
 * arrays indexed by symbol or cursor id, which the nested expression functions read back as values
 * from 0 to 100. setup picks an adapter from a list using the preferred MAC and IP loaded from
 * XML. Setting CurNetworkAdapter or Port stops any running TuioClient and, when the adapter is
 * connected, clears all stored items and starts a new client bound to the adapter's address and
 * the port. The client then calls the TuioListener methods here to add, update and remove entries.
 * Failures while starting are recorded in Status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LE.Model;
using TUIO;
using System.Net;
using System.Net.Sockets;
using MTPARSERCOMLib;

namespace LE2.Model
{
    /// <summary>
    /// Manage the TUIO data stream.
    /// </summary>
    public class TuioManager : TuioListener
    {
        /// <summary>
        /// Object ids from events are accepted only from 0 to 127; the expression functions expose
        /// them to users as 1 to 128.
        /// </summary>
        public const int MAX_OBJECTS = 128;
        /// <summary>
        /// Used by clearAllItems' cursor loop and in the cursor function descriptions; the cursor
        /// arrays and cursor id checks are sized by MAX_OBJECTS, and both constants equal 128.
        /// </summary>
        public const int MAX_CURSORS = 128;

        #region Attributes

        /// <summary>
        /// TUIO Client.
        /// </summary>
        private TuioClient m_tuioClient;

        /// <summary>
        /// The network adapter selected by the user.
        /// </summary>
        private NetworkAdapter m_networkAdapter;

        /// <summary>
        /// Lock object for critical sections that access TUIO object.
        /// </summary>
        private object m_lockObject = new object();

        /// <summary>
        /// Set by addTuioObject and cleared by removeTuioObject; updates leave the flag unchanged.
        /// </summary>
        private bool[] m_objectsAreActive = new bool[MAX_OBJECTS];
        /// <summary>
        /// Holds the last object received for each id; removal only clears the active flag, so the
        /// object stays here until clearAllItems runs.
        /// </summary>
        private TuioObject[] m_objects = new TuioObject[MAX_OBJECTS];
        /// <summary>
        /// Cursor counterparts of the two object arrays, indexed by cursor id and following the
        /// same set and clear rules.
        /// </summary>
        private bool[] m_cursorsAreActive = new bool[MAX_OBJECTS];
        private TuioCursor[] m_cursors = new TuioCursor[MAX_OBJECTS];

        /// <summary>
        /// UDP port to listen to.
        /// </summary>
        private int m_port = 3333;

        /// <summary>
        /// Network adapter we were originally told to pick when we loaded or had a null pick.
        /// </summary>
        private string m_preferredNetworkAdapterMAC = "";
        /// <summary>
        /// Used together with the MAC by setup to choose an adapter, and written back by
        /// savePreferences while no adapter is in use.
        /// </summary>
        private string m_preferredNetworkAdapterIP = NetworkAdapter.ANY_ADAPTER_IP;

        /// <summary>
        /// Status of the subsystem.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();

        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TuioManager()
        {
        }

        #region Preferences

        /// <summary>
        /// Save preferences.
        /// </summary>
        /// <param name="node"></param>
        public void savePreferences(System.Xml.XmlNode node)
        {
            // Saves the adapter in use if there is one, otherwise the preference loaded earlier,
            // so saving before setup does not lose the loaded choice.
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            // Same fallback as the MAC line above, applied to the address.
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
            XmlHelpers.setChildValue(node, "port", Port);
        }

        /// <summary>
        /// Load preferences.
        /// </summary>
        /// <param name="node"></param>
        public void loadPreferences(XmlNode node)
        {
            // While no adapter is chosen the Port setter only stores the value, so loading
            // preferences before setup starts no client. The current port is the default when the
            // node has none.
            Port = XmlHelpers.getOptionalChildAsInt(node, "port", Port);
            // The MAC falls back to empty, while the IP below keeps its current value when the
            // node lacks it.
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", m_preferredNetworkAdapterIP);
        }

        /// <summary>
        /// Exposes the preference from loadPreferences, which can differ from the adapter actually
        /// chosen.
        /// </summary>
        public string PreferredNetworkAdapterMAC { get { return m_preferredNetworkAdapterMAC; } }
        public string PreferredNetworkAdapterIP { get { return m_preferredNetworkAdapterIP; } }
        #endregion

        #region General Methods
        /// <summary>
        /// Configure for a new set of network adapters.
        /// </summary>
        /// <param name="networkAdapters"></param>
        public void setup(List<NetworkAdapter> networkAdapters)
        {
            try
            {
                // The chosen adapter goes through the CurNetworkAdapter setter, which ignores null
                // and the adapter already in use and otherwise restarts listening.
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(networkAdapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception err)
            {
                // A failed selection is stored in Status and the adapter in use stays as it was.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Highest, "Unable to set network adapter", err);
            }
        }

        /// <summary>
        /// Stop comms.
        /// </summary>
        public void stop()
        {
            // Takes the same lock the Port setter holds while creating a client, so stopping and
            // creating a client do not overlap.
            lock (m_lockObject)
            {
                if (m_tuioClient != null)
                {
                    m_tuioClient.disconnect();
                    // The listener is detached before the reference is dropped; afterwards
                    // IsConnected reads false.
                    m_tuioClient.removeAllTuioListeners();
                    m_tuioClient = null;
                }
            }
        }

        #endregion

        #region Attribute Methods

        /// <summary>
        /// The network adapter currently in use.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                if (value == null || (m_networkAdapter == value)) return;   // If got an invalid adapter or the same one there then ignore it.
                // Stored before the Port assignment below, which reads CurNetworkAdapter to bind
                // to the new address.
                m_networkAdapter = value;
                // Change in network adapter requires settings change.
                Port = Port;
            }
        }

        /// <summary>
        /// UDP port to listen to.
        /// </summary>
        public int Port
        {
            get { return m_port; }
            set
            {
                // Stored even if the restart below fails, so a later adapter change retries with
                // this port.
                m_port = value;
                // Could be if we have not set a network adapter yet.
                if (CurNetworkAdapter == null) return;
                try
                {
                    // Stopping first releases the old client before a new one is bound; the old
                    // client is stopped even when the new adapter is disconnected.
                    stop();
                    // A disconnected adapter leaves no client running and records an error
                    // instead.
                    if (CurNetworkAdapter.connected)
                    {                        
                        lock (m_lockObject)
                        {
                            // Clearing under the lock before the new client starts keeps entries
                            // from the old stream from being reported after rebinding.
                            clearAllItems();
                            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                            // Create a new client to listen for TUIO packets
                            m_tuioClient = new TuioClient(endPoint);
                            // Registering this manager routes the client's add, update and remove
                            // callbacks into the arrays below.
                            m_tuioClient.addTuioListener(this);
                            m_tuioClient.connect();
                        }
                        // A previous error is cleared only after the client was created,
                        // registered and connected without throwing.
                        m_status.clearError();
                    }
                    else
                    {
                        // Status is the same object as m_status, so this error replaces any
                        // earlier one the same way.
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Highest, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                    }
                }
                catch (System.Net.Sockets.SocketException err)
                {
                    // A port held by another program gets its own readable message; other socket
                    // errors keep the exception as detail.
                    if (err.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Highest, "Port already in use.", "The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or OSC isn't using it.");
                    }
                    else
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Highest, "Error setting network adapter.", err);
                    }
                }
                catch (Exception err)
                {
                    // Any other failure, such as an address that does not parse, is recorded here.
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Highest, "Error creating TUIO client", err);
                }
            }
        }
        #endregion

        #region Status Methods
        /// <summary>
        /// Status of the subsystem.
        /// </summary>
        public SubsystemStatus Status { get { return m_status; } }

        /// <summary>
        /// Gets whether we are connected and receiving data.
        /// </summary>
        public bool IsConnected { get { return (m_tuioClient != null) && (AnyActiveObjects || AnyActiveCursors); } }

        /// <summary>
        /// Gets whether we have any objects that are actively running now.
        /// </summary>
        private bool AnyActiveObjects { get {
                // Scans all 128 flags and stops at the first active one; an open client with
                // nothing on the surface therefore reports not connected.
                for (int i = 0; i < MAX_OBJECTS; i++)
                    if (m_objectsAreActive[i]) return true;
                return false;
            } }

        /// <summary>
        /// Gets whether we have any cursors that are actively running now.
        /// </summary>
        private bool AnyActiveCursors
        {
            get
            {
                // Same scan over the cursor flags, bounded by MAX_OBJECTS like the cursor arrays.
                for (int i = 0; i < MAX_OBJECTS; i++)
                    if (m_cursorsAreActive[i]) return true;
                return false;
            }
        }
        #endregion

        #region Data Methods
        /// <summary>
        /// Returns whether a certain TUIO object is being actively detected.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool isObjectActive(int id)
        {
            // Out-of-range ids, including the -1 the expression functions produce for argument 0,
            // read as inactive instead of throwing.
            if ((id < 0) || (id >= MAX_OBJECTS)) return false;
            return m_objectsAreActive[id];
        }

        /// <summary>
        /// Returns a given TUIO object, or null if not valid or not available.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TuioObject getObject(int id)
        {
            // Returns the stored object even after removal; isObjectActive tells a live object
            // from the last one seen.
            if ((id < 0) || (id >= MAX_OBJECTS)) return null;
            return m_objects[id];
        }

        /// <summary>
        /// Returns whether a certain TUIO cursor is being actively detected.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool isCursorActive(int id)
        {
            // Same bounds rule as isObjectActive, applied to the cursor flags.
            if ((id < 0) || (id >= MAX_OBJECTS)) return false;
            return m_cursorsAreActive[id];
        }

        /// <summary>
        /// Returns a given TUIO cursor, or null if not valid or not available.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TuioCursor getCursor(int id)
        {
            // Like getObject, this can return a cursor whose active flag is already cleared.
            if ((id < 0) || (id >= MAX_OBJECTS)) return null;
            return m_cursors[id];
        }


        #endregion

        #region Event processing

        /// <summary>
        /// New TUIO object.
        /// </summary>
        /// <param name="o"></param>
        public void addTuioObject(TuioObject o)
        {
            // The symbol id picks the slot, so two objects with the same symbol share one entry
            // and the later event wins.
            int id = o.getSymbolID();
            // Ids outside 0 to 127 are dropped without notice.
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                m_objects[id] = o;
                m_objectsAreActive[id] = true;
            }
        }

        /// <summary>
        /// Update comes in periodically.
        /// </summary>
        /// <param name="o"></param>
        public void updateTuioObject(TuioObject o)
        {
            int id = o.getSymbolID();
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                // Replaces the stored object but leaves its active flag as it is.
                m_objects[id] = o;
            }
        }

        /// <summary>
        /// Remove a TUIO object.
        /// </summary>
        /// <param name="o"></param>
        public void removeTuioObject(TuioObject o)
        {
            int id = o.getSymbolID();
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                // Only the flag is cleared; the object reference stays for getObject.
                m_objectsAreActive[id] = false;
            }
        }

        public void addTuioCursor(TuioCursor c)
        {
            // Cursor slots are chosen by cursor id, within the same 0 to 127 window as objects.
            int id = c.getCursorID();
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                m_cursors[id] = c;
                m_cursorsAreActive[id] = true;
            }
        }

        public void updateTuioCursor(TuioCursor c)
        {
            int id = c.getCursorID();
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                // Replaces the stored cursor but leaves its active flag as it is.
                m_cursors[id] = c;
            }
        }

        public void removeTuioCursor(TuioCursor c)
        {
            int id = c.getCursorID();
            if ((id >= 0) && (id < MAX_OBJECTS))
            {
                // As with objects, only the flag changes on removal.
                m_cursorsAreActive[id] = false;
            }
        }

        /// <summary>
        /// A TUIO client calls this at the end of a processing cycle to let you redraw your stuff.
        /// </summary>
        /// <param name="ftime"></param>
        public void refresh(TuioTime ftime)
        {
        }

        /// <summary>
        /// Clear everything to nulls.
        /// </summary>
        private void clearAllItems()
        {
            // Together with the loop and the two Array.Clear calls below, every slot is reset, so
            // after a rebind the getters return null and the flags read false until new events
            // arrive.
            for (int i = 0; i < MAX_CURSORS; i++)
            {
                m_cursors[i] = null;
            }
            for (int i = 0; i < MAX_OBJECTS; i++)
            {
                m_objects[i] = null;
            }
            Array.Clear(m_cursorsAreActive, 0, m_cursorsAreActive.Length);
            Array.Clear(m_objectsAreActive, 0, m_objectsAreActive.Length);
        }

        #endregion

        /// <summary>
        /// Expression function giving whether a TUIO cursor is active.
        /// </summary>
        public class GetCursorOnFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// The function keeps no data itself; every evaluation queries this manager.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetCursorOnFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // The argument is truncated to int and shifted from 1-based to 0-based, so 1 reads
                // cursor 0 and 128 reads cursor 127; the result is 100 when active and 0
                // otherwise.
                if (!m_manager.isCursorActive(((int)arg)-1))
                    return 0;
                return 100;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                // Advertises ids 1 to 128, matching the one-step shift in evaluate1.
                return String.Format("Get whether a TUIO cursor is active. Id from {0} to {1}.", 1, TuioManager.MAX_CURSORS);
            }

            public string getHelpString()
            {
                return "tuio.cursor.on(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.cursor.on";
            }
        }

        /// <summary>
        /// Expression function giving a TUIO cursor x position.
        /// </summary>
        public class GetCursorXFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetCursorXFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Uses the stored cursor even after removal, so the last x value persists while
                // tuio.cursor.on returns 0.
                TuioCursor cursor = m_manager.getCursor(((int)arg) - 1);
                if (cursor != null)
                    return Constants.scale(cursor.getX(), 0, 1, 0, 100);
                // A missing cursor or an id outside 1 to 128 returns 0.
                return 0;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get a TUIO cursor x position. Id from {0} to {1}.", 1,  TuioManager.MAX_CURSORS);
            }

            public string getHelpString()
            {
                return "tuio.cursor.x(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.cursor.x";
            }
        }

        /// <summary>
        /// Expression function giving a TUIO cursor y position.
        /// </summary>
        public class GetCursorYFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetCursorYFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                TuioCursor cursor = m_manager.getCursor(((int)arg) - 1);
                // The scaled y is subtracted from 100, flipping the axis: a scaled 100 becomes 0
                // and a scaled 0 becomes 100.
                if (cursor != null)
                    return 100 - Constants.scale(cursor.getY(), 0, 1, 0, 100);
                // An absent cursor returns 0 without the flip.
                return 0;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get a TUIO cursor y position. Id from {0} to {1}.", 1, TuioManager.MAX_CURSORS);
            }

            public string getHelpString()
            {
                return "tuio.cursor.y(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.cursor.y";
            }
        }
        #region Objects

        /// <summary>
        /// Expression function giving whether a TUIO object is on.
        /// </summary>
        public class GetObjectOnFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetObjectOnFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Same 1-based shift as the cursor functions; tuio.object.on(1) reads symbol id 0.
                if (!m_manager.isObjectActive(((int)arg) - 1))
                    return 0;
                return 100;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get whether a TUIO object is on. Id from {0} to {1}.", 1,  TuioManager.MAX_OBJECTS);
            }

            public string getHelpString()
            {
                return "tuio.object.on(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.object.on";
            }
        }

        /// <summary>
        /// Expression function giving a TUIO object x position.
        /// </summary>
        public class GetObjectXFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetObjectXFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Reads the last stored object for symbol id arg minus one, whether or not it is
                // still active.
                TuioObject tobj = m_manager.getObject(((int)arg) - 1);
                if (tobj != null)
                    return Constants.scale(tobj.getX(), 0, 1, 0, 100);
                return 0;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get a TUIO object x position. Id from {0} to {1}.", 1, TuioManager.MAX_OBJECTS);
            }

            public string getHelpString()
            {
                return "tuio.object.x(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.object.x";
            }
        }

        /// <summary>
        /// Expression function giving a TUIO object y position.
        /// </summary>
        public class GetObjectYFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetObjectYFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Reads the last stored object, whether or not it is still active.
                TuioObject tobj = m_manager.getObject(((int)arg) - 1);
                if (tobj != null)
                    return 100 - Constants.scale(tobj.getY(), 0, 1, 0, 100);
                return 0;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get a TUIO object y position. Id from {0} to {1}.", 1, TuioManager.MAX_OBJECTS);
            }

            public string getHelpString()
            {
                return "tuio.object.y(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.object.y";
            }
        }

        /// <summary>
        /// Expression function giving a TUIO object angle.
        /// </summary>
        public class GetObjectAngleFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Manager queried on each evaluation.
            /// </summary>
            private TuioManager m_manager;
            public int isConstant()
            {
                return 0;
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="manager"></param>
            public GetObjectAngleFunction(TuioManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(System.Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                // Reads the last stored object, so a removed object keeps reporting its last
                // angle.
                TuioObject tobj = m_manager.getObject(((int)arg) - 1);
                if (tobj != null)
                    return Constants.scale(tobj.getAngle(), 0, 6.28318531, 0, 100);
                // An absent object or an id outside 1 to 128 returns 0.
                return 0;
            }

            public double evaluate2(double universe, double address)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate3(double arg, double arg2, double arg3)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate4(double arg, double arg2, double arg3, double arg4)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public string getDescription()
            {
                return String.Format("Get a TUIO object angle. Id from {0} to {1}.", 1, TuioManager.MAX_OBJECTS);
            }

            public string getHelpString()
            {
                return "tuio.object.angle(id)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "tuio.object.angle";
            }
        }
        #endregion

    }

}
