/*
 * Adds the network and sensor inputs and outputs to the console: OSC in and out, OS2L, TUIO,
 * WebJams, Ableton Link, speech recognition and date/time. The constructor calls initOsc after
 * initDmx and before the master formulas are made, so those formulas and every later one get these
 * managers' parser functions through defineOscFunctions. The rest of the lifecycle is handed on to
 * the managers by the console's matching calls: start (listening on the network adapters),
 * per-frame evaluate under the console lock, reset, project save and load, preferences save and
 * load. Project files hold the input/output, WebJams, speech and date/time settings, while
 * preferences hold the computer-bound ones such as TUIO, OS2L and Ableton Link.
 */
using System.Collections.Generic;
using System.Xml;
using LE2.Model;
using LE2.Model.AbletonLink;
using LE2.Model.OS2L;
using LE2.Model.OSC;
using LE2.Model.Speech;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>The Osc area in the Console: OSC in and out (the output is a DMX universe), OS2L, TUIO, WebJams, Ableton Link, speech, date and time.</summary>
    public partial class Console
    {
        /// <summary>
        /// Each manager is created once in initOsc and kept for the console's lifetime; the getters
        /// below return these same instances, so callers may keep them.
        /// </summary>
        private OSCInputManager m_oscInputManager;
        private OSCOutputManager m_oscOutputManager;
        private OS2LManager m_os2lManager;
        private TuioManager m_tuioManager;
        private WebJamsManager m_webJamsManager;
        private AbletonLinkManager m_abletonLinkManager;
        private SpeechRecognitionManager m_speechRecognitionManager;
        private DateTimeManager m_dateTimeManager;
        /// <summary>The adapters the OSC, TUIO servers listen and send on.</summary>
        private NetworkAdapterManager m_oscNetworkAdapters;
        /// <summary>
        /// Set only by loadPreferencesOsc and read only by startOsc, so OS2L starts at launch only
        /// if preferences saying it was enabled are loaded before start; it stays false until then.
        /// </summary>
        private bool m_os2lEnabledAtStartup;

        public OSCInputManager OSCInputManager { get { return m_oscInputManager; } }
        public OSCOutputManager OSCOutputManager { get { return m_oscOutputManager; } }
        public OS2LManager OS2LManager { get { return m_os2lManager; } }
        public TuioManager TuioManager { get { return m_tuioManager; } }
        public WebJamsManager WebJamsManager { get { return m_webJamsManager; } }
        public AbletonLinkManager AbletonLinkManager { get { return m_abletonLinkManager; } }
        public SpeechRecognitionManager SpeechRecognitionManager { get { return m_speechRecognitionManager; } }
        public DateTimeManager DateTimeManager { get { return m_dateTimeManager; } }

        /// <summary>
        /// Each manager's status hangs under the console status so its errors show in the global
        /// status tree, except the OSC output, which is grouped with the DMX writers. The output
        /// manager shares the console lock with the universes and formulas.
        /// </summary>
        partial void initOsc()
        {
            m_oscInputManager = new OSCInputManager(this);
            m_oscOutputManager = new OSCOutputManager(m_lockObject);
            m_os2lManager = new OS2LManager(this);
            m_tuioManager = new TuioManager();
            m_webJamsManager = new WebJamsManager();
            m_abletonLinkManager = new AbletonLinkManager();
            m_speechRecognitionManager = new SpeechRecognitionManager();
            m_dateTimeManager = new DateTimeManager();
            m_oscInputManager.Status.Parent = m_status;
            m_oscOutputManager.Status.Parent = m_dmxStatus;
            m_os2lManager.Status.Parent = m_status;
            m_tuioManager.Status.Parent = m_status;
            m_webJamsManager.Status.Parent = m_status;
            m_abletonLinkManager.Status.Parent = m_status;
            m_speechRecognitionManager.Status.Parent = m_status;
            m_dateTimeManager.Status.Parent = m_status;

            // The output manager gets the console's universe list here; listeners are then told
            // with the whole list.
            m_oscOutputManager.addDMXUniverses(m_dmxUniverses);
            OnDMXUniversesChanged?.Invoke(m_dmxUniverses);
        }

        partial void defineOscFunctions(MTParser parser)
        {
            // All these managers are created together in initOsc, so before it has run a parser
            // gets none of these functions, and a formula made then never gets them later.
            if (m_oscInputManager == null) return;
            foreach (IMTFunction f in new IMTFunction[] {
                new OSCInputManager.GetOSCInFunction(m_oscInputManager), new OSCInputManager.GetOSCRawInFunction(m_oscInputManager),
                new OSCInputManager.GetOSCValueReceivedFunction(m_oscInputManager),
                new OSCInputManager.GetOSCChannelPositiveValueReceivedFunction(m_oscInputManager),
                new OSCOutputManager.SendOSC1Function(m_oscOutputManager), new OSCOutputManager.SendOSC2Function(m_oscOutputManager),
                new OSCOutputManager.SendOSC3Function(m_oscOutputManager), new OSCOutputManager.SendOSCNFunction(m_oscOutputManager),
                new TuioManager.GetCursorOnFunction(m_tuioManager), new TuioManager.GetCursorXFunction(m_tuioManager),
                new TuioManager.GetCursorYFunction(m_tuioManager), new TuioManager.GetObjectOnFunction(m_tuioManager),
                new TuioManager.GetObjectXFunction(m_tuioManager), new TuioManager.GetObjectYFunction(m_tuioManager),
                new TuioManager.GetObjectAngleFunction(m_tuioManager),
                new AbletonLinkManager.GetPhaseFunction(m_abletonLinkManager), new AbletonLinkManager.GetBeatFunction(m_abletonLinkManager),
                new AbletonLinkManager.GetTempoFunction(m_abletonLinkManager),
                new SetWebJamsValueFunction(m_webJamsManager) })
            {
                // Each function object is bound to the manager it was given, so formula calls read
                // or write that manager's live state.
                parser.defineFunc(f);
            }
        }

        partial void startOsc()
        {
            // The adapter manager is created and scanned only on the first start. Later starts
            // reuse it, which also keeps the AdaptersChange handler from being subscribed twice.
            if (m_oscNetworkAdapters == null)
            {
                m_oscNetworkAdapters = new NetworkAdapterManager();
                m_oscNetworkAdapters.scanForAdapters();
                m_oscNetworkAdapters.AdaptersChange += setupOscAdapters;
            }
            // Applied on every start with the current adapter list; the same method also runs
            // whenever AdaptersChange reports a new list.
            setupOscAdapters(m_oscNetworkAdapters.NetworkAdapters);
            // OS2L depends on the preference flag and WebJams on its own AutoStart setting, while
            // Ableton Link and speech recognition are always started.
            if (m_os2lEnabledAtStartup) m_os2lManager.start();
            m_abletonLinkManager.start();
            m_speechRecognitionManager.start();
            if (m_webJamsManager.AutoStart) m_webJamsManager.start();
        }

        private void setupOscAdapters(List<NetworkAdapter> adapters)
        {
            // The OSC input, the OSC output and TUIO all receive the same adapter list, so each of
            // them follows adapter changes.
            m_oscInputManager.setup(adapters);
            m_oscOutputManager.setup(adapters);
            m_tuioManager.setup(adapters);
        }

        partial void stopOsc()
        {
            // Called by Console.stop after the player has stopped, so no frame uses these managers
            // while they stop.
            m_oscInputManager.stop();
            m_os2lManager.stop();
            m_tuioManager.stop();
            m_webJamsManager.stop();
            m_abletonLinkManager.stop();
            m_speechRecognitionManager.stop();
        }

        /// <summary>Before the frame's formulas: the OSC values received since the last frame count as new during this frame.</summary>
        partial void evaluateOsc()
        {
            // Runs under the console lock from Console.evaluate, before the master formulas, so
            // every formula of the frame sees the same OSC and Link values. afterEvaluate runs
            // first, acting on what the previous frame used, before evaluate prepares this frame.
            m_oscInputManager.afterEvaluate();
            m_oscInputManager.evaluate();
            m_abletonLinkManager.evaluate();
        }

        /// <summary>
        /// Only the managers whose settings belong to a project are reset, matching the children
        /// that saveOsc writes. TUIO, OS2L and Ableton Link keep their state because their settings
        /// live in the preferences.
        /// </summary>
        partial void resetOsc()
        {
            m_oscInputManager.reset();
            m_oscOutputManager.reset();
            m_webJamsManager.reset();
            m_speechRecognitionManager.reset();
            m_dateTimeManager.reset();
        }

        /// <summary>
        /// The child names here must match the ones loadOsc looks for; a renamed child would be
        /// skipped silently on load.
        /// </summary>
        partial void saveOsc(XmlNode model)
        {
            m_oscInputManager.save(model.createChild("oscIn"));
            m_oscOutputManager.save(model.createChild("oscOut"));
            m_webJamsManager.save(model.createChild("webJams"));
            m_speechRecognitionManager.save(model.createChild("speech"));
            m_dateTimeManager.save(model.createChild("dateTime"));
        }

        partial void loadOsc(XmlNode model, WorkProgress progress)
        {
            // Console.load has called reset just before, so a part missing from the file keeps its
            // reset state. For example, an older project without a "speech" child loads with
            // default speech settings.
            XmlNode node = model.getOptionalChild("oscIn");
            if (node != null) m_oscInputManager.load(node);
            node = model.getOptionalChild("oscOut");
            if (node != null) m_oscOutputManager.load(node);
            node = model.getOptionalChild("webJams");
            if (node != null) m_webJamsManager.load(node);
            node = model.getOptionalChild("speech");
            if (node != null) m_speechRecognitionManager.load(node);
            node = model.getOptionalChild("dateTime");
            if (node != null) m_dateTimeManager.load(node);
        }

        partial void savePreferencesOsc(XmlNode model)
        {
            m_oscInputManager.savePreferences(model.createChild("oscIn"));
            m_oscOutputManager.savePreferences(model.createChild("oscOut"));
            m_tuioManager.savePreferences(model.createChild("tuio"));
            // OS2L is written field by field here instead of through a manager method.
            XmlNode os2l = model.createChild("os2l");
            os2l.setChildValue("port", m_os2lManager.Port);
            os2l.setChildValue("processBeats", m_os2lManager.ProcessBeats);
            // The running state is saved as "enabled", so OS2L started by hand is started again on
            // the next launch, and a stopped one is not.
            os2l.setChildValue("enabled", m_os2lManager.IsStarted);
            m_abletonLinkManager.savePreferences(model.createChild("abletonLink"));
            m_webJamsManager.savePreferences(model.createChild("webJams"));
            m_speechRecognitionManager.savePreferences(model.createChild("speech"));
        }

        partial void loadPreferencesOsc(XmlNode model)
        {
            XmlNode node = model.getOptionalChild("oscIn");
            if (node != null) m_oscInputManager.loadPreferences(node);
            node = model.getOptionalChild("oscOut");
            if (node != null) m_oscOutputManager.loadPreferences(node);
            node = model.getOptionalChild("tuio");
            if (node != null) m_tuioManager.loadPreferences(node);
            node = model.getOptionalChild("os2l");
            if (node != null)
            {
                // A missing child keeps the current port or beat setting, but a missing "enabled"
                // means disabled.
                m_os2lManager.Port = node.getOptionalChildAsInt("port", m_os2lManager.Port);
                m_os2lManager.ProcessBeats = node.getOptionalChildAsBool("processBeats", m_os2lManager.ProcessBeats);
                m_os2lEnabledAtStartup = node.getOptionalChildAsBool("enabled", false);
            }
            node = model.getOptionalChild("abletonLink");
            if (node != null) m_abletonLinkManager.loadPreferences(node);
            node = model.getOptionalChild("webJams");
            if (node != null) m_webJamsManager.loadPreferences(node);
            node = model.getOptionalChild("speech");
            if (node != null) m_speechRecognitionManager.loadPreferences(node);
        }
    }
}
