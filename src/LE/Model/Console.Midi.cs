using System.Collections.Generic;
using System.Xml;
using LE.Model.Midi;
using LE.Model.Wii;
using LE2.Model.Sound;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// MIDI in and out (its two output universes, notes and CC, join the DMX universes), the sound analysers and the
    /// Wii remotes: their functions and variables in every formula, their frame, project and preferences.
    /// </summary>
    public partial class Console
    {
        private MidiManager m_midiManager;
        private SoundAnalyserManager m_soundManager;
        private WiiManager m_wiiManager;

        public MidiManager MidiManager { get { return m_midiManager; } }
        public WiiManager WiiManager { get { return m_wiiManager; } }
        public SoundAnalyserManager SoundManager { get { return m_soundManager; } }
        public ISoundAnalyser getSoundAnalyser(int index) { return m_soundManager.getAnalyserByUserIndex(index); }
        public int NbSoundAnalysers { get { return m_soundManager.NbSoundAnalysers; } }

        partial void initMidi()
        {
            m_midiManager = new MidiManager(this);
            // MIDI reports under the general status rather than the DMX one, even though it adds
            // universes.
            m_midiManager.Status.Parent = m_status;
            // initMidi runs after initDmx and initOsc, so the MIDI universes take the indices
            // after the OSC output ones.
            m_midiManager.addDMXUniverses(m_dmxUniverses);

            m_soundManager = new SoundAnalyserManager();
            m_soundManager.Status.Parent = m_status;
            m_soundManager.setup();
            // The music player is built with the sound manager, so it must be created after it.
            initMusicPlayer();

            m_wiiManager = new WiiManager();
            m_wiiManager.Status.Parent = m_status;
            // The Wii manager shares the Console lock with the formulas and the frame loop.
            m_wiiManager.setup(m_lockObject);
        }

        partial void defineMidiFunctions(MTParser parser)
        {
            // Each null check leaves that manager's functions out of any formula made before
            // initMidi.
            if (m_midiManager != null)
            {
                foreach (IMTFunction f in new IMTFunction[] {
                    m_midiManager.newGetMidiNoteFunction(), m_midiManager.newGetMidiNoteRawFunction(),
                    m_midiManager.newGetLatestChannelMidiNoteFunction(), m_midiManager.newGetLatestChannelHavingReceivedNoteFunction(),
                    m_midiManager.newGetControlFunction(), m_midiManager.newGetControlRawFunction(),
                    m_midiManager.newGetMIDIControlReceivedFunction(), m_midiManager.newGetMidiTimeCodeFunction(),
                    m_midiManager.newGetMidiBPMFunction(), m_midiManager.newGetMidiBeatFunction(), m_midiManager.newGetMidiBeatSawtooth() })
                {
                    parser.defineFunc(f);
                }
            }
            if (m_soundManager != null) parser.defineFunc(new SoundAnalyserManager.ChangeVolumeFunction(m_soundManager));
            defineMusicPlayerFunctions(parser);
        }

        /// <summary>The sound variables (music.N...) and the Wii remotes' (wii.remoteN...).</summary>
        partial void addMidiGlobalFormulas(List<IFormula> formulas)
        {
            if (m_soundManager != null) formulas.AddRange(m_soundManager.Formulas);
            if (m_wiiManager != null) formulas.AddRange(m_wiiManager.Formulas);
            if (m_musicPlayerManager != null) formulas.AddRange(m_musicPlayerManager.Formulas);
        }

        /// <summary>The device scans start with the Player's first frame; a computer without MIDI, sound card or
        /// Bluetooth gets its error in the managers' status.</summary>
        partial void firstInitializationMidi()
        {
            m_midiManager.firstInitialization();
            m_soundManager.firstInitialization();
            m_wiiManager.firstInitialization();
            // The music player's adapter is chosen here, on first initialization, and not in
            // start().
            startMusicPlayer();
        }

        /// <summary>The MIDI notes and controls received since the previous frame are what this frame's formulas read.</summary>
        partial void evaluateMidi()
        {
            // For MIDI and for the music player alike, afterEvaluate for the previous frame runs
            // before this frame's evaluate.
            m_midiManager.afterEvaluate();
            m_midiManager.evaluate();
            m_soundManager.evaluate();
            m_wiiManager.evaluate();
            // The music player is evaluated after the sound manager whose analysers it was built
            // with.
            m_musicPlayerManager.afterEvaluate();
            m_musicPlayerManager.evaluate();
        }

        partial void stopMidi()
        {
            m_midiManager.stop();
            m_soundManager.stop();
            m_wiiManager.stop();
            m_musicPlayerManager.stop();
        }

        partial void saveMidi(XmlNode model)
        {
            // Only the MIDI and sound settings belong to a project; the Wii remotes and the music
            // player have none.
            m_midiManager.save(model.createChild("midi"));
            m_soundManager.save(model.createChild("sound"));
        }

        partial void loadMidi(XmlNode model, WorkProgress progress)
        {
            XmlNode node = model.getOptionalChild("midi");
            if (node != null) m_midiManager.load(node);
            node = model.getOptionalChild("sound");
            if (node != null) m_soundManager.load(node);
        }

        partial void savePreferencesMidi(XmlNode model)
        {
            m_midiManager.savePreferences(model.createChild("midi"));
            m_soundManager.savePreferences(model.createChild("sound"));
            // This receives the parent node and makes its own "musicPlayer" child.
            savePreferencesMusicPlayer(model);
        }

        partial void loadPreferencesMidi(XmlNode model)
        {
            XmlNode node = model.getOptionalChild("midi");
            if (node != null) m_midiManager.loadPreferences(node);
            node = model.getOptionalChild("sound");
            if (node != null) m_soundManager.loadPreferences(node);
            loadPreferencesMusicPlayer(model);
        }
    }
}
