using System;
using LE.Model;
using LE.Model.Midi;
using LE.Model.Wii;
using LE2.Model.Sound;

namespace Jalromex.Tests
{
    /// <summary>The MIDI, sound and Wii members of IConsole: a real MidiManager on this console; the sound and Wii
    /// managers need the status tree (WPF dispatcher) to be set up, so tests build their parts directly.</summary>
    public partial class TestConsole
    {
        private MidiManager m_midiManager;
        /// <summary>
        /// Made on first use; a TestConsole always hands out the same MidiManager.
        /// </summary>
        public MidiManager MidiManager { get { return m_midiManager ?? (m_midiManager = new MidiManager(this)); } }
        public WiiManager WiiManager => throw new NotSupportedException();
        public SoundAnalyserManager SoundManager => throw new NotSupportedException();
        public ISoundAnalyser getSoundAnalyser(int index) => throw new NotSupportedException();
        /// <summary>
        /// Zero analysers, matching getSoundAnalyser, which throws for every index.
        /// </summary>
        public int NbSoundAnalysers => 0;
    }
}
