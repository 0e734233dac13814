/*
 * OSC and related input members of the test console: only OSCInputManager holds a value, which a
 * test sets itself. Every other member here throws NotSupportedException when read, so an
 * unexpected use fails the test immediately.
 */
using System;
using LE2.Model;
using LE2.Model.AbletonLink;
using LE2.Model.OS2L;
using LE2.Model.OSC;
using LE2.Model.Speech;

namespace Jalromex.Tests
{
    /// <summary>The Osc area's members: the OSC input the OS2L manager feeds; the other managers are not used by tests.</summary>
    public partial class TestConsole
    {
        /// <summary>
        /// Settable so a test can put in its own input; null until it does.
        /// </summary>
        public OSCInputManager OSCInputManager { get; set; }
        public OSCOutputManager OSCOutputManager => throw new NotSupportedException();
        public OS2LManager OS2LManager => throw new NotSupportedException();
        public TuioManager TuioManager => throw new NotSupportedException();
        public WebJamsManager WebJamsManager => throw new NotSupportedException();
        public AbletonLinkManager AbletonLinkManager => throw new NotSupportedException();
        public SpeechRecognitionManager SpeechRecognitionManager => throw new NotSupportedException();
        public DateTimeManager DateTimeManager => throw new NotSupportedException();
        public LE2.Model.MP.MusicPlayerManager MusicPlayerManager => throw new NotSupportedException();
    }
}
