/*
 * Acts as a sound recorder that produces no audio samples. Instead it forwards spectrum bands
 * received from the music player to the attached sound analyser. The band values are dropped while
 * no analyser is attached.
 */
using LE.Model.Sound;
using System.Collections.Generic;

namespace LE2.Model.MP
{
    public class MusicPlayerRecorder : Sound.Recorder
    {
        public void setBandValues(List<float> instants, List<float> averages, List<float> beats, int starBand, int maxAvgBand)
        {
            var analyser = SoundAnalyser;
            if (analyser != null)
            {
                analyser.setBandValues(instants, averages, beats, starBand, maxAvgBand);
            }
        }

        public override string Name
        {
            get
            {
                return "LJ Music Player";
            }
        }

        public override event SamplesAvailableHandler SamplesAvailable;

        public override event FormatChangedHandler FormatChanged;

        public override int SampleRate
        {
            get
            {
                return 44100;
            }
        }

        /// <summary>
        /// Fixed format values reported to the sound side, since no samples are ever captured here.
        /// </summary>
        public override int SamplesPerEvent
        {
            get
            {
                return 2048;
            }
        }

        public override void start(int channel)
        {
        }

        public override void stop(int channel)
        {
            Status.clearError();
        }
    }
}
