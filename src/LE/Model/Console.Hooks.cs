using System.Collections.Generic;
using System.Xml;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The places where the input and output areas join the Console: DMX protocols (Dmx), OSC/OS2L/TUIO/music player/
    /// WebJams/Link/speech/date and time (Osc), MIDI/sound/Wii (Midi). Each area implements its hooks in its own file.
    /// </summary>
    public partial class Console
    {
        /// <summary>
        /// These are partial methods. If an area's file gives one no body, its calls are removed at
        /// compile time, arguments included, so the Console can call every hook unconditionally.
        /// </summary>
        partial void initDmx();
        partial void initOsc();
        partial void initMidi();
        partial void defineDmxFunctions(MTParser parser);
        partial void defineOscFunctions(MTParser parser);
        partial void defineMidiFunctions(MTParser parser);
        /// <summary>
        /// Only the Osc and Midi areas add global formulas, and only Midi has a
        /// first-initialization hook.
        /// </summary>
        partial void addOscGlobalFormulas(List<IFormula> formulas);
        partial void addMidiGlobalFormulas(List<IFormula> formulas);
        partial void startDmx();
        partial void startOsc();
        partial void startMidi();
        partial void stopDmx();
        partial void stopOsc();
        partial void stopMidi();
        partial void firstInitializationMidi();
        partial void evaluateDmx();
        partial void evaluateOsc();
        partial void evaluateMidi();
        partial void resetDmx();
        partial void resetOsc();
        partial void resetMidi();
        partial void saveDmx(XmlNode model);
        partial void saveOsc(XmlNode model);
        partial void saveMidi(XmlNode model);
        partial void loadDmx(XmlNode model, WorkProgress progress);
        partial void loadOsc(XmlNode model, WorkProgress progress);
        partial void loadMidi(XmlNode model, WorkProgress progress);
        partial void savePreferencesDmx(XmlNode model);
        partial void savePreferencesOsc(XmlNode model);
        partial void savePreferencesMidi(XmlNode model);
        partial void loadPreferencesDmx(XmlNode model);
        partial void loadPreferencesOsc(XmlNode model);
        partial void loadPreferencesMidi(XmlNode model);
    }
}
