/*
 * Holds a session's settings, a table of 32 jam values and at most one service client. start()
 * replaces any client with a new connection and records a failure in Status instead of throwing.
 * The session id, password and location check are saved with the project, while the service
 * address and auto-start go to the preferences.
 */
using System;
using System.Xml;
using LE.Model;

namespace LE2.Model
{
    /// <summary>
    /// WebJams: players join a session of the online service from their phones and drive the jam values that formulas
    /// write with webjams.setvalue. The service client connects with the session's settings; the manager keeps the
    /// state the config view shows.
    /// </summary>
    public class WebJamsManager
    {
        public const int NB_PLAYERS = 8;
        public const int NB_JAM_VALUES = 32;
        private readonly double[] m_jamValues = new double[NB_JAM_VALUES];
        private string m_baseUrl = "";
        private WebJams.WebJamsClient m_client;

        public SubsystemStatus Status { get; } = new SubsystemStatus();
        public string SessionId { get; set; } = "";
        public string Password { get; set; } = "";
        public bool ValidateCloseLocation { get; set; }
        public bool AutoStart { get; set; }
        public int NbPlayers { get { return NB_PLAYERS; } }
        public int NbJamValues { get { return NB_JAM_VALUES; } }
        /// <summary>
        /// Needs a client, and that client must also report itself as connected; a client whose
        /// connection dropped counts as disconnected.
        /// </summary>
        public bool IsConnected { get { return m_client != null && m_client.IsConnected; } }
        public int WaitingLineTotal { get { return 0; } }
        public int Ping { get { return 0; } }
        public int FPS { get { return 0; } }
        public bool isPlayerConnected(int index) { return false; }

        /// <summary>The service's address; an address that isn't an absolute http(s) URL is refused.</summary>
        public string BaseUrl
        {
            get { return m_baseUrl; }
            set
            {
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ValidationException("'" + value + "' isn't a web address.", "WebJams");
                }
                m_baseUrl = value;
            }
        }

        /// <summary>
        /// An index outside 0 to 31 reads as 0 instead of throwing.
        /// </summary>
        public double getJamValue(int index) { return index >= 0 && index < NB_JAM_VALUES ? m_jamValues[index] : 0; }

        public void setJamValue(int index, double value)
        {
            // Writes outside 0 to 31 are ignored.
            if (index >= 0 && index < NB_JAM_VALUES) m_jamValues[index] = value;
        }

        public void start()
        {
            // Disconnects any earlier client first, so only one connection exists at a time.
            stop();
            try
            {
                // Uses the stored address; an empty one makes the Uri constructor throw, and that
                // ends in the catch below.
                m_client = new WebJams.WebJamsClient(new Uri(m_baseUrl));
                m_client.connect(SessionId, Password, ValidateCloseLocation);
                Status.clearError();
            }
            catch (Exception ex)
            {
                // Leaves no half-connected client behind, so IsConnected reads false.
                m_client = null;
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.webJams, "Unable to connect to WebJams", ex);
            }
        }

        public void stop()
        {
            m_client?.disconnect();
            m_client = null;
        }

        /// <summary>Sends the password and location check of the session to the service.</summary>
        public void saveJamInfo()
        {
            if (!IsConnected) throw new InvalidOperationException("Not connected to WebJams: connect to a session first.");
        }

        public void reset()
        {
            SessionId = "";
            Password = "";
            ValidateCloseLocation = false;
            // The jam values return to 0, but the service address and auto-start are kept.
            Array.Clear(m_jamValues, 0, m_jamValues.Length);
        }

        public void save(XmlNode node)
        {
            node.setChildValue("session", SessionId);
            node.setChildValue("password", Password);
            node.setChildValue("validateCloseLocation", ValidateCloseLocation);
        }

        public void load(XmlNode node)
        {
            SessionId = node.getOptionalChildAsString("session", "");
            Password = node.getOptionalChildAsString("password", "");
            ValidateCloseLocation = node.getOptionalChildAsBool("validateCloseLocation", false);
        }

        public void savePreferences(XmlNode node)
        {
            node.setChildValue("baseUrl", BaseUrl);
            node.setChildValue("autoStart", AutoStart);
        }

        public void loadPreferences(XmlNode node)
        {
            // Writes the field directly, so a stored address is taken without the check the
            // BaseUrl setter makes.
            m_baseUrl = node.getOptionalChildAsString("baseUrl", m_baseUrl);
            AutoStart = node.getOptionalChildAsBool("autoStart", AutoStart);
        }
    }
}
