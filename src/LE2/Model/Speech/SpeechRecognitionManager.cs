/*
 * Keeps sixteen word slots and a spoken prefix. From them it builds a grammar with one choice for
 * each distinct non-empty phrase, and runs a continuous recognition engine that reports each match
 * through SpeechRecognized. Changing the words or the language while listening replaces the engine
 * with a new one, and IsEnabled only tells whether an engine exists. The prefix and words are
 * saved with the project, while the language and enabled flag go to the preferences. start() must
 * come after loadPreferences to resume listening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using System.Xml;
using LE.Model;

namespace LE2.Model.Speech
{
    /// <summary>
    /// Speech recognition (Windows speech engine): while enabled, listens to the default audio input for the words of
    /// the list, each said after the grammar prefix, and reports each recognised phrase.
    /// </summary>
    public class SpeechRecognitionManager
    {
        public const int NB_WORDS = 16;
        private string[] m_words = new string[NB_WORDS];
        private string m_language = "";
        private SpeechRecognitionEngine m_engine;

        public delegate void SpeechRecognizedHandler(string phrase);
        public event SpeechRecognizedHandler SpeechRecognized;

        public SpeechRecognitionManager()
        {
            for (int i = 0; i < NB_WORDS; i++) m_words[i] = "";
        }

        public SubsystemStatus Status { get; } = new SubsystemStatus();
        public string GrammarPrefix { get; set; } = "";

        /// <summary>The languages of the installed recognisers (none where there is no speech engine).</summary>
        public IEnumerable<string> Languages
        {
            get
            {
                try { return SpeechRecognitionEngine.InstalledRecognizers().Select(r => r.Culture.Name).ToList(); }
                catch (Exception) { return new List<string>(); }
            }
        }

        public string Language
        {
            get { return m_language; }
            set
            {
                if (value == m_language) return;
                // An empty or null language means the system's default recognizer, so only named
                // cultures are checked against the installed list.
                if (!string.IsNullOrEmpty(value) && !Languages.Contains(value)) throw new ArgumentException("No speech recognizer installed for " + value + ".");
                m_language = value ?? "";
                // If this restart throws, the new language is already stored, and stop() has left
                // recognition disabled.
                if (IsEnabled) restart();
            }
        }

        /// <summary>The words, one per slot; a copy (set it back to apply changes).</summary>
        public string[] Words
        {
            get { return (string[])m_words.Clone(); }
            set
            {
                // Pads or cuts the input to exactly NB_WORDS slots and turns nulls into "". For
                // example, three values fill slots 0 to 2 and leave slots 3 to 15 empty.
                m_words = Enumerable.Range(0, NB_WORDS).Select(i => i < value.Length && value[i] != null ? value[i] : "").ToArray();
                if (IsEnabled) restart();
            }
        }

        public bool IsEnabled
        {
            get { return m_engine != null; }
            set
            {
                if (value == IsEnabled) return;
                if (value) restart(); else stop();
            }
        }

        /// <summary>The phrase of a word, as it must be said.</summary>
        public string getPhrase(int index)
        {
            // The final Trim drops the joining space when the prefix is empty. For example, prefix
            // "hey " with word " lights" gives "hey lights", and an empty prefix gives "lights".
            return (GrammarPrefix.Trim() + " " + m_words[index].Trim()).Trim();
        }

        public void simulateSpeechRecognized(int index)
        {
            if (index < 0 || index >= NB_WORDS) throw new ArgumentOutOfRangeException(nameof(index));
            onRecognized(getPhrase(index));
        }

        private void onRecognized(string phrase)
        {
            SpeechRecognized?.Invoke(phrase);
        }

        private void restart()
        {
            stop();
            // Identical phrases collapse into one choice, and empty slots are skipped.
            var phrases = Enumerable.Range(0, NB_WORDS).Where(i => m_words[i].Trim().Length > 0).Select(getPhrase).Distinct().ToArray();
            // This happens after stop(), so enabling with no words leaves recognition off and
            // throws to the caller.
            if (phrases.Length == 0) throw new InvalidOperationException("Enter at least one word to recognize.");
            var engine = string.IsNullOrEmpty(m_language) ? new SpeechRecognitionEngine() : new SpeechRecognitionEngine(new CultureInfo(m_language));
            try
            {
                // The grammar must use the recognizer's own culture, or loading it fails.
                engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(phrases)) { Culture = engine.RecognizerInfo.Culture }));
                engine.SetInputToDefaultAudioDevice();
                engine.SpeechRecognized += (s, e) => onRecognized(e.Result.Text);
                engine.RecognizeAsync(RecognizeMode.Multiple);
                // The engine is stored only after every step has succeeded, so a failure never
                // leaves IsEnabled true.
                m_engine = engine;
                Status.clearError();
            }
            catch (Exception)
            {
                // The half-built engine is released before the exception goes to the caller;
                // start() turns it into a status error.
                engine.Dispose();
                throw;
            }
        }

        public void stop()
        {
            var engine = m_engine;
            // The field is cleared before cancelling, so IsEnabled is already false while the
            // engine shuts down.
            m_engine = null;
            if (engine == null) return;
            engine.RecognizeAsyncCancel();
            engine.Dispose();
        }

        /// <summary>At start: listens if it was listening when the program was closed.</summary>
        public void start()
        {
            // This flag is set only by loadPreferences, so without that call start() does nothing.
            if (!m_enabledAtStartup) return;
            try { IsEnabled = true; }
            catch (Exception ex) { Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.speech, "Unable to start speech recognition", ex); }
        }

        private bool m_enabledAtStartup;

        public void reset()
        {
            GrammarPrefix = "";
            // Writes the field directly, so unlike the Words setter it does not restart a running
            // engine.
            m_words = new string[NB_WORDS].Select(w => "").ToArray();
        }

        public void save(XmlNode node)
        {
            node.setChildValue("grammarPrefix", GrammarPrefix);
            XmlNode words = node.createChild("words");
            foreach (string word in m_words) words.createChild("word").InnerText = word;
        }

        public void load(XmlNode node)
        {
            GrammarPrefix = node.getOptionalChildAsString("grammarPrefix", "");
            XmlNode words = node.getOptionalChild("words");
            // This goes through the Words setter, so extra nodes are dropped and the engine
            // restarts if it is listening.
            if (words != null) Words = words.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        public void savePreferences(XmlNode node)
        {
            node.setChildValue("language", m_language);
            // Stores the current state, which becomes the startup flag on the next
            // loadPreferences.
            node.setChildValue("enabled", IsEnabled);
        }

        public void loadPreferences(XmlNode node)
        {
            m_language = node.getOptionalChildAsString("language", m_language);
            m_enabledAtStartup = node.getOptionalChildAsBool("enabled", false);
        }
    }
}
