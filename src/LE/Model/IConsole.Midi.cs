using LE.Model.Midi;
using LE.Model.Wii;
using LE2.Model.Sound;

namespace LE.Model
{
    /// <summary>MIDI in and out, sound analysis and Wii remotes, as the Console's parts see them.</summary>
    public partial interface IConsole
    {
        MidiManager MidiManager { get; }
        WiiManager WiiManager { get; }
        SoundAnalyserManager SoundManager { get; }
        /// <summary>The sound analyser at the user's index (0 to NbSoundAnalysers - 1).</summary>
        ISoundAnalyser getSoundAnalyser(int index);
        /// <summary>
        /// Exclusive upper bound of getSoundAnalyser's index. The music.N variables number the
        /// analysers from 1.
        /// </summary>
        int NbSoundAnalysers { get; }
    }
}
