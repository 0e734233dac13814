using LE2.Model;
using LE2.Model.AbletonLink;
using LE2.Model.OS2L;
using LE2.Model.OSC;
using LE2.Model.Speech;

namespace LE.Model
{
    /// <summary>The inputs and outputs of the Osc area: OSC in and out, OS2L, TUIO, WebJams, Ableton Link, speech, date and time.</summary>
    public partial interface IConsole
    {
        OSCInputManager OSCInputManager { get; }
        OSCOutputManager OSCOutputManager { get; }
        OS2LManager OS2LManager { get; }
        /// <summary>
        /// Received TUIO cursors and objects are what tuio.cursor and tuio.object expressions read.
        /// </summary>
        TuioManager TuioManager { get; }
        WebJamsManager WebJamsManager { get; }
        AbletonLinkManager AbletonLinkManager { get; }
        SpeechRecognitionManager SpeechRecognitionManager { get; }
        DateTimeManager DateTimeManager { get; }
        /// <summary>
        /// Written with its full namespace, as no using directive covers LE2.Model.MP.
        /// </summary>
        LE2.Model.MP.MusicPlayerManager MusicPlayerManager { get; }
    }
}
