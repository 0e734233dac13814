/*
 * Connects formulas to an external music player over OSC. A background thread receives packets on
 * the selected adapter's IP and port. It copies the player's state into formula variables and
 * passes spectrum bands to a recorder. The nested formula functions only record requests: evaluate
 * clears them, and afterEvaluate turns the requests still pending into messages broadcast on port
 * + 1. Setting the adapter or port starts or stops the receiver. resetActiveState, called per
 * period, keeps a small counter that decides whether anything is sent at all.
 */
using MTPARSERCOMLib;
using LE.Model;
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace LE2.Model.MP
{
    public class MusicPlayerManager
    {
        /// <summary>
        /// Stripped from incoming addresses before dispatch and prepended to every outgoing
        /// address.
        /// </summary>
        private const string OSCMESSAGEADDRESS = "/lj/mp/";
        /// <summary>
        /// Volatile because stop and start write it on the caller's thread while the receive loop
        /// reads it on its own thread.
        /// </summary>
        private volatile bool m_end;
        private NetworkAdapter m_networkAdapter;
        /// <summary>
        /// Preferred adapter identity, loaded from preferences and handed to setup. It is saved
        /// back unchanged when no adapter is selected.
        /// </summary>
        private string m_preferredNetworkAdapterMAC = "";
        private string m_preferredNetworkAdapterIP = "127.0.0.1";
        /// <summary>
        /// Port the receiver binds to. Outgoing messages go to this port plus one (see sendMsg).
        /// </summary>
        private int m_receivePort = 10050;
        private SubsystemStatus m_status = new SubsystemStatus();
        private OSCReceiver m_receiver;
        private OSCTransmitter m_transmitter;
        private Thread m_thread;
        /// <summary>
        /// Filled by newVariable with the seven player variables created in the constructor and
        /// exposed through Formulas.
        /// </summary>
        private List<VariableFormula> m_formulas = new List<VariableFormula>();
        private VariableFormula m_curPlayList;
        private VariableFormula m_nbSongs;
        private VariableFormula m_curSong;
        private VariableFormula m_songPosition;
        private VariableFormula m_songLength;
        private VariableFormula m_songBPM;
        private VariableFormula m_playbackState;
        private int m_messagesReceivedCount;
        /// <summary>
        /// Saturating counter kept in 0..3 by resetActiveState. IsActive is true while it is above
        /// 0.
        /// </summary>
        private int m_activeCount;

        /// <summary>
        /// Marks a request field as empty. A request whose value is exactly -99 therefore counts as
        /// no request.
        /// </summary>
        private const int NOT_SET = -99;
        private double m_requestedVolume = NOT_SET;
        /// <summary>
        /// Last volume reported by the player, in percent: the player's 0..1 value times 100.
        /// </summary>
        private double m_volume = 100;
        private int m_requestedSong = NOT_SET;
        private int m_requestedPlayList = NOT_SET;
        private bool m_requestedRestart;
        private int m_requestedState = NOT_SET;

        // Spectrum
        private bool m_spectrumReceived;
        /// <summary>
        /// These three lists are pointed at the numbers list of the last matching message, not
        /// filled in place.
        /// </summary>
        private List<float> m_spectrumInstants = new List<float>();
        private List<float> m_spectrumAverages = new List<float>();
        private List<float> m_spectrumBeats = new List<float>();
        /// <summary>
        /// Both band indexes stay -1 until a starbands or powerbands message arrives.
        /// </summary>
        private int m_starBand = -1;
        private int m_maxAvgBand = -1;
        /// <summary>
        /// Handed to the sound manager by resetActiveState once state messages have arrived.
        /// </summary>
        private MusicPlayerRecorder m_recorder = new MusicPlayerRecorder();
        private Sound.SoundAnalyserManager m_soundManager;

        /// <summary>
        /// Only registers the player variables. No socket is opened until an adapter is set through
        /// setup or CurNetworkAdapter.
        /// </summary>
        public MusicPlayerManager(Sound.SoundAnalyserManager soundManager)
        {
            m_soundManager = soundManager;
            m_curPlayList = newVariable("music.player.playlist", "The current playlist index, starting at 0."); 
            m_curSong = newVariable("music.player.song", "The current song index, starting at 0.");
            m_nbSongs = newVariable("music.player.nbsongs", "The number of songs in the current playlist.");
            m_songLength = newVariable("music.player.songlength", "The current song length in seconds.");
            m_songPosition = newVariable("music.player.time", "The current song playback position in seconds.");
            m_songBPM = newVariable("music.player.bpm", "The current song beats per minute (BPM).");
            m_playbackState = newVariable("music.player.playing", "100% when a song is currently playing, 0% when stopped or paused.");
        }

        /// <summary>
        /// Writes the selected adapter's MAC and IP when there is one. Otherwise it writes back the
        /// preferred values, so a missing adapter does not erase the saved choice.
        /// </summary>
        public void savePreferences(System.Xml.XmlNode node)
        {
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
            XmlHelpers.setChildValue(node, "port", (double)Port);
            save(node);
        }

        public void save(System.Xml.XmlNode node)
        {
        }

        /// <summary>
        /// Absent children keep the current values, so defaults survive. setup reads the preferred
        /// MAC and IP set here.
        /// </summary>
        public void loadPreferences(System.Xml.XmlNode node)
        {
            m_receivePort = XmlHelpers.getOptionalChildAsInt(node, "port", m_receivePort);
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", m_preferredNetworkAdapterMAC);
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", m_preferredNetworkAdapterIP);
            load(node);
        }

        public void load(System.Xml.XmlNode node)
        {
        } 
        
        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public bool IsActive
        {
            get
            {
                return m_activeCount > 0;
            }
        }

        /// <summary>
        /// Called once per period. A period with messages raises the counter by 1 up to 3; an empty
        /// period lowers it by 1 down to 0. Example: after three or more busy periods the count is
        /// 3, and three quiet periods (3→2→1→0) are needed before IsActive turns false.
        /// </summary>
        public void resetActiveState()
        {
            if(m_messagesReceivedCount > 0)
            {
                // Each busy period makes this manager's recorder the sound manager's music player
                // recorder.
                m_soundManager.MusicPlayerRecorder = m_recorder;
                m_activeCount = Math.Min(3, m_activeCount + 1);
            }
            else
            {
                m_activeCount = Math.Max(0, m_activeCount - 1);
            }
            // Reset so the next call only measures messages from the following period.
            m_messagesReceivedCount = 0;
        }


        /// <summary>
        /// Sets m_end first so the receive loop exits. It then closes the receiver, waits at most 5
        /// seconds for the thread and releases all three objects. It does nothing more when no
        /// receiver exists, and exceptions while closing are swallowed.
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
                    m_transmitter.Close();
                    m_thread = null;
                    m_receiver = null;
                    m_transmitter = null;
                }
            }
            catch
            {
            }
        }

        public NetworkAdapter CurNetworkAdapter
        {
            get
            {
                return m_networkAdapter;
            }
            set
            {
                m_networkAdapter = value;
                // Re-running the Port setter starts or stops the receiver for the new adapter.
                Port = Port;
            }
        }

        public int Port
        {
            get
            {
                return m_receivePort;
            }
            // The port is stored even without an adapter. With a connected adapter start rebinds
            // on the new port. A disconnected one stops the receiver and sets an error.
            set
            {
                m_receivePort = value;
                if (CurNetworkAdapter == null)
                {
                    return;
                }
                if (m_networkAdapter.connected)
                {
                    start();
                }
                else
                {
                    stop();
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                }
            }
        }

        public string PreferredNetworkAdapterMAC
        {
            get
            {
                return m_preferredNetworkAdapterMAC;
            }
        }

        public string PreferredNetworkAdapterIP
        {
            get
            {
                return m_preferredNetworkAdapterIP;
            }
        }

        /// <summary>
        /// Picks an adapter matching the preferred MAC or IP. Assigning it triggers start or stop
        /// through the Port setter, and a failure becomes a status error.
        /// </summary>
        public void setup(List<NetworkAdapter> networkAdapters)
        {
            try
            {
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(networkAdapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (System.Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Unable to set network adapter", e);
            }
        }

        /// <summary>
        /// This and the next four methods only store a request; nothing is sent until
        /// afterEvaluate. A later call before then overwrites an earlier one.
        /// </summary>
        public void changeVolume(double volume)
        {
            m_requestedVolume = volume;
        }

        public void goToSong(int song)
        {
            m_requestedSong = song;
        }

        public void goToPlayList(int playList)
        {
            m_requestedPlayList = playList;
        }

        public void goToStart()
        {
            m_requestedRestart = true;
        }

        public void changePlayBackState(int state)
        {
            m_requestedState = state;
        }

        /// <summary>
        /// Calls stop first so any previous receiver and thread are closed before binding again.
        /// m_end must be cleared after stop, which sets it. Receiver and transmitter both use the
        /// adapter's IP, and the background thread does not keep the process alive. An address
        /// already in use gets its own port-in-use message; other errors get a generic one.
        /// </summary>
        private void start()
        {
            try
            {
                stop();
                m_end = false;
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_receivePort);
                m_receiver = new OSCReceiver(endpoint);
                m_transmitter = new OSCTransmitter(IPAddress.Parse(CurNetworkAdapter.ip));
                Status.clearError();
                m_thread = new Thread(receiveThread);
                m_thread.IsBackground = true;
                m_thread.Name = "MusicPlayerReceiver";
                m_thread.Start();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                if (e.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Port already in use.", "The port " + m_receivePort.ToString() + " is already used by another service. Make sure ArtNET or OSC isn't using it.");
                }
                else
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network adapter.", e);
                }
            }
            catch (System.Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error creating Music Player client", e);
            }
        }

        /// <summary>
        /// Creates a formula variable with a description and registers it in m_formulas.
        /// </summary>
        private VariableFormula newVariable(string name, string description)
        {
            VariableFormula var = new VariableFormula(name);
            var.Description = description;
            m_formulas.Add(var);
            return var;
        }

        /// <summary>
        /// Runs until m_end is set. m_spectrumReceived is cleared per received packet, so the
        /// recorder is updated at most once per packet, even if a bundle held several spectrum
        /// messages. Any other exception is reported but the loop keeps going. A successful packet
        /// clears the error.
        /// </summary>
        private void receiveThread()
        {
            while (!m_end)
            {
                try
                {
                    m_spectrumReceived = false;
                    var rawMsg = m_receiver.Receive();
                    if (rawMsg != null)
                    {
                        processPacket(rawMsg);
                    }
                    if(m_spectrumReceived)
                    {
                        updateSpectrum();
                    }
                    Status.clearError();
                }
                catch (ThreadAbortException)
                {
                    m_end = true;
                }
                catch (System.Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error in the loop!", e);
                }
            }
        }

        private void updateSpectrum()
        {
            m_recorder.setBandValues(m_spectrumInstants, m_spectrumAverages, m_spectrumBeats, m_starBand, m_maxAvgBand);
        }

        /// <summary>
        /// Bundles are handled by recursing into each element, and non-message packets are ignored.
        /// Replace strips the prefix, so "/lj/mp/state" becomes "state".
        /// </summary>
        private void processPacket(OSCPacket rawMsg)
        {
            if (rawMsg.IsBundle())
            {
                var messages = rawMsg.Values;
                for (int i = 0; i < messages.Count; i++)
                {
                    processPacket((OSCPacket)messages[i]);
                }
                return;
            }
            var msg = rawMsg as OSCMessage;
            if (msg == null)
            {
                return;
            }
            string addr = msg.Address.Replace(OSCMESSAGEADDRESS, "");
            if(addr == "state")
            {
                // A state message needs at least 8 numbers. Shorter ones are ignored but still
                // count toward activity. Example: numbers[0] = 1 sets playing to 100; numbers[7] =
                // 0.8 stores volume 80.
                if (msg.numbers.Count > 7)
                {
                    m_playbackState.Value = msg.numbers[0] == 1f ? 100 : 0;
                    m_curPlayList.Value = msg.numbers[1];
                    m_nbSongs.Value = msg.numbers[2];
                    m_curSong.Value = msg.numbers[3];
                    m_songLength.Value = msg.numbers[4];
                    m_songPosition.Value = msg.numbers[5];
                    m_songBPM.Value = msg.numbers[6];
                    m_volume = msg.numbers[7] * 100d;
                }
                m_messagesReceivedCount++;
            }
            else if (addr == "spectrum/instants")
            {
                m_spectrumInstants = msg.numbers;
                m_spectrumReceived = true;
            }
            else if (addr == "spectrum/averages")
            {
                m_spectrumAverages = msg.numbers;
                m_spectrumReceived = true;
            }
            else if (addr == "spectrum/beats")
            {
                m_spectrumBeats = msg.numbers;
                m_spectrumReceived = true;
            }
            else if (addr == "spectrum/starbands")
            {
                m_spectrumReceived = true;
                // Only the first number is used, truncated to an int band index.
                m_starBand = (int)msg.numbers[0];
            }
            else if (addr == "spectrum/powerbands")
            {
                m_spectrumReceived = true;
                m_maxAvgBand = (int)msg.numbers[0];
            }
        }

        public List<VariableFormula> Formulas
        {
            get
            {
                return m_formulas;
            }
        }

        /// <summary>
        /// Clears all pending requests. Only requests made after this call and before afterEvaluate
        /// are sent.
        /// </summary>
        public void evaluate()
        {
            m_requestedVolume = NOT_SET;
            m_requestedSong = NOT_SET;
            m_requestedPlayList = NOT_SET;
            m_requestedRestart = false;
            m_requestedState = NOT_SET;
        }

        /// <summary>
        /// Sends nothing while inactive. Each message is sent only when the request differs from
        /// the player's reported state. A send failure becomes a warning rather than an error.
        /// </summary>
        public void afterEvaluate()
        {
            if (!IsActive)
            {
                return;
            }
            try
            {
                if (m_requestedPlayList != NOT_SET || m_requestedSong != NOT_SET || m_requestedRestart)
                {
                    // The goto message carries all three fields, including -99 for a field not
                    // requested. Example: goToSong(2) alone sends [-99, 2, 0].
                    if ((m_requestedPlayList != NOT_SET && m_curPlayList.Value != m_requestedPlayList) || (m_requestedSong != NOT_SET && m_curSong.Value != m_requestedSong) || m_requestedRestart)
                    {
                        OSCFloatsMessage msg = new OSCFloatsMessage(3);
                        msg.Address = OSCMESSAGEADDRESS + "goto";
                        msg.numbers[0] = m_requestedPlayList;
                        msg.numbers[1] = m_requestedSong;
                        msg.numbers[2] = m_requestedRestart ? 1 : 0;
                        sendMsg(msg);
                    }
                }
                // Only the sign matters: a request of 1 while playing is 100 sends nothing, and a
                // request of 0 sends pause.
                if (m_requestedState != NOT_SET && (m_playbackState.Value > 0) != m_requestedState > 0)
                {
                    OSCMessage msg = new OSCMessage(OSCMESSAGEADDRESS + (m_requestedState > 0 ? "play" : "pause"));
                    sendMsg(msg);
                }
                // Percent is converted back to the player's 0..1 scale (80 → 0.8). The 0.001
                // tolerance avoids resending a volume the player already reports.
                if( m_requestedVolume != NOT_SET && Math.Abs(m_requestedVolume - m_volume) > 0.001)
                {
                    OSCFloatsMessage msg = new OSCFloatsMessage(1);
                    msg.Address = OSCMESSAGEADDRESS + "volume";
                    msg.numbers[0] = (float)(m_requestedVolume / 100);
                    sendMsg(msg);
                }
                Status.clearWarning();
            }
            catch (System.Exception e)
            {
                Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error sending message to the player", e);
            }
        }

        /// <summary>
        /// Broadcasts on the adapter's broadcast address at the receive port plus one; with the
        /// default 10050 that is 10051.
        /// </summary>
        private void sendMsg(OSCPacket msg)
        {
            m_transmitter.Send(msg, m_networkAdapter.broadcastIp, m_receivePort + 1);
        }

        /// <summary>
        /// Formula function music.player.volume. Only the one-argument form works. Infinity or NaN
        /// returns 0 without recording a request; any other value is recorded and returned.
        /// </summary>
        public class ChangeVolumeFunction : IMTFunction
        {
            private MusicPlayerManager m_manager;

            public int isConstant()
            {
                return 0;
            }

            public ChangeVolumeFunction(MusicPlayerManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                if (double.IsInfinity(arg) || double.IsNaN(arg))
                { 
                    return 0;
                }
                m_manager.changeVolume(arg);
                return arg;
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
                return string.Format("Change the volume from 0% (muted) to 100% (maximum).");
            }

            public string getHelpString()
            {
                return "music.player.volume(volume)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "music.player.volume";
            }
        }

        /// <summary>
        /// Formula function music.player.playing. With an argument, anything above 0 requests play
        /// and anything else requests pause, and the argument is returned. The zero-argument form
        /// returns 100 without recording a request.
        /// </summary>
        public class PlayFunction : IMTFunction
        {
            private MusicPlayerManager m_manager;

            public int isConstant()
            {
                return 0;
            }

            public PlayFunction(MusicPlayerManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                return 100;
            }

            public double evaluate1(double arg)
            {
                m_manager.changePlayBackState(arg > 0 ? 1 : 0);
                return arg;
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
                return string.Format("Play or pause. Play if isPlaying is > 0.");
            }

            public string getHelpString()
            {
                return "music.player.playing(isPlaying)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "music.player.playing";
            }
        }

        /// <summary>
        /// Formula function music.player.restart. The zero-argument form records a restart request
        /// and returns 100. The one-argument form returns 0 and records nothing.
        /// </summary>
        public class RestartFunction : IMTFunction
        {
            private MusicPlayerManager m_manager;

            public int isConstant()
            {
                return 0;
            }

            public RestartFunction(MusicPlayerManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                m_manager.goToStart();
                return 100;
            }

            public double evaluate1(double arg)
            {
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
                return string.Format("Set the playback time to 0 second. Start playing the current song from the beginning.");
            }

            public string getHelpString()
            {
                return "music.player.restart()";
            }

            public int getNbArgs()
            {
                return 0;
            }

            public string getSymbol()
            {
                return "music.player.restart";
            }
        }

        /// <summary>
        /// Formula function music.player.playlist. The argument is truncated to an int, so 1.7
        /// requests playlist 1.
        /// </summary>
        public class GoToPlayListFunction : IMTFunction
        {
            private MusicPlayerManager m_manager;

            public int isConstant()
            {
                return 0;
            }

            public GoToPlayListFunction(MusicPlayerManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                m_manager.goToPlayList((int)arg);
                return arg;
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
                return string.Format("Play the specified playlist. 0 is the first playlist.");
            }

            public string getHelpString()
            {
                return "music.player.playlist(index)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "music.player.playlist";
            }
        }

        /// <summary>
        /// Formula function music.player.song. The one-argument form records a truncated song
        /// index. The two-argument form returns 0 and records nothing.
        /// </summary>
        public class GoToFunction : IMTFunction
        {
            private MusicPlayerManager m_manager;

            public int isConstant()
            {
                return 0;
            }

            public GoToFunction(MusicPlayerManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate0()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public double evaluate1(double arg)
            {
                m_manager.goToSong((int)arg);
                return arg;
            }

            public double evaluate2(double playList, double song)
            {
                return 0;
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
                return string.Format("Play the specified song. 0 is the first index.");
            }

            public string getHelpString()
            {
                return "music.player.song(index)";
            }

            public int getNbArgs()
            {
                return 1;
            }

            public string getSymbol()
            {
                return "music.player.song";
            }
        }
    }
}
