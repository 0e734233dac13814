/*
 * Turns one channel of a Recorder's audio into sound variables in the 0 to 100 range. setup
 * creates fourteen VariableFormula objects and 120 sub bands, and start links the recorder and
 * sizes the FFT. Each SamplesAvailable callback then writes into a ring buffer, applies a Hann
 * window, runs the FFT, groups the bins into sub bands and folds those into low, mid, high and
 * overall summaries. Every band keeps a fast-rising, slowly falling instant level, an asymmetric
 * moving average, a variance estimate and a beat value. Gain is either the user VolumeDB or a
 * value that auto gain moves toward a target taken from the recent sample peak. Recorder status
 * events stop or revive the analyser, and setBandValues lets another caller push precomputed
 * values instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LE2.Model.Sound;

namespace LE.Model.Sound
{
    public class SoundAnalyser : ISoundAnalyser
    {
        /// <summary>
        /// Upper edge used by assignFrequenciesToSubBands to decide how many FFT bins are spread
        /// over the bands; it is saved as an XML attribute.
        /// </summary>
        private int m_upperFrequencyHz = 5500;
        /// <summary>
        /// Lower edge that selects the first FFT bin of band 0.
        /// </summary>
        private int m_lowerFrequencyHz = 1;
        /// <summary>
        /// When true, ComputedVolumeDB returns AutoGainVolumeDB, which updateAutoGainVolume moves
        /// on every FFT; otherwise VolumeDB is used.
        /// </summary>
        public bool AutoGain { get; set; } = true;
        /// <summary>
        /// Time constant, in seconds, for raising the auto gain; lowering uses a fixed rate of 2
        /// per second instead.
        /// </summary>
        public double AutoGainUpDelaySeconds { get; set; } = 10;
        public double AutoGainVolumeDB { get; set; } = -15;
        /// <summary>
        /// Holds the sound variables in creation order: low, low.avg, low.beat, mid three, hi
        /// three, overall three, starband, powerband. setFormulas depends on this order.
        /// </summary>
        private List<VariableFormula> m_formulas = new List<VariableFormula>();
        /// <summary>
        /// Each field below points into m_formulas, so writing its Value updates the variable seen
        /// by the rest of the program.
        /// </summary>
        private VariableFormula m_soundLow;
        private VariableFormula m_soundMid;
        private VariableFormula m_soundHi;
        private VariableFormula m_soundLowAvg;
        private VariableFormula m_soundMidAvg;
        private VariableFormula m_soundHiAvg;
        private VariableFormula m_soundLowBeat;
        private VariableFormula m_soundMidBeat;
        private VariableFormula m_soundHiBeat;
        private VariableFormula m_soundRMS;
        private VariableFormula m_soundRMSAvg;
        private VariableFormula m_soundRMSBeat;
        /// <summary>
        /// Holds the 1-based index of the current star band, so values run from 1 to NBSOUNDBANDS.
        /// </summary>
        private VariableFormula m_starSoundBand;
        /// <summary>
        /// Holds the 1-based index of the band with the highest average.
        /// </summary>
        private VariableFormula m_maxAvgSoundBand;

        /// <summary>
        /// Count of sub bands created by setup. It also sets the range given in the starband and
        /// powerband descriptions.
        /// </summary>
        private const int NBSOUNDBANDS = 120;

        private SubsystemStatus m_status = new SubsystemStatus();
        /// <summary>
        /// Manual gain in dB, kept within [-50, 50] by the VolumeDB setter.
        /// </summary>
        private double m_volumeDB = -30;
        /// <summary>
        /// Replaced in startRecording by the largest power of two not above the recorder's
        /// SamplesPerEvent. For example, 3000 samples per event gives 2048.
        /// </summary>
        private int m_fftLength = 2048;
        /// <summary>
        /// The windowed input samples from the audio input.
        /// </summary>
        private double[] m_fftInSamples;
        /// <summary>
        /// The output, which in the post-nyquist region is useless.
        /// </summary>
        private double[] m_fftOutSamples;
        /// <summary>
        /// As you might guess, the imaginary terms, so |X|^2 is m_fftOutSamples[]^2 + m_fftOutISamples[]^2.
        /// </summary>
        private double[] m_fftOutISamples;
        /// <summary>
        /// Ring buffer used during sound analysis.
        /// </summary>
        private RingBuffer<float> m_samplesRingBuffer;
        /// <summary>
        /// A Hann filter to avoid leakage.
        /// </summary>
        private double[] m_window;

        /// <summary>
        /// below this one we consider the sounds as "low" frequency sounds like drums, bass, etc
        /// </summary>
        private const double MAX_LOW_FREQ_HZ = 120.0;
        /// <summary>
        /// below this one we consider the sounds as "mid" frequency sounds but above we consider them "high"
        /// </summary>
        private const double MAX_MID_FREQ_HZ = 3500.0;
        /// <summary>
        /// The index of the sub band that goes from MIN to MID.
        /// </summary>
        private int m_lastLowSubBandIndex = 2;
        /// <summary>
        /// The index of the sub band that goes from MID to MAX.
        /// </summary>
        private int m_lastMidSubBandIndex = 20;
        /// <summary>
        /// An analyser is linked to one soundcard.
        /// </summary>
        public SoundAnalyser(int index, string name)
        {
            // The device index also seeds the user index; the name is replaced once a recorder is
            // assigned.
            m_deviceIndex = index;
            m_userIndex = index;
            m_name = name;
        }
        /// <summary>
        /// Assigns a music recorder to this analyser.
        /// </summary>
        public void setRecorder(LE2.Model.Sound.Recorder recorder, int channel)
        {
            // Returns early only when nothing would change: same recorder, already linked back to
            // this analyser, and same channel.
            if (m_recorder == recorder)
            {
                if (recorder?.SoundAnalyser == this && m_channel == channel)
                {
                    return;
                }
            }

            // Captured before stop, because stop clears m_isRunning. An analyser that was running
            // is restarted on the new recorder or channel.
            bool running = IsRunning;
            if (m_recorder != null)
            {
                stop();
            }
            m_channel = channel;
            m_recorder = recorder;
            if (m_recorder != null)
            {
                // The display name combines the recorder name with the channel name, for example a
                // device name followed by a left or right channel label.
                m_name = recorder.Name + recorder.getChannelName(channel);
            }
            if (running)
            {
                start();
            }
            else
            {
                // Listeners are still notified so they pick up the new recorder and name without a
                // restart.
                triggerStateChange();
            }
        }
        /// <summary>
        /// To see if the sound analysys is possible. Also checks the configuration of sound device.
        /// </summary>
        public void setup(bool isSoundCardDetected)
        {
            // Creates the variables named after the device index and the 120 empty sub bands.
            // Their bin ranges stay zero until assignFrequenciesToSubBands runs with a recorder,
            // so setup comes before samples are analysed.
            IsSoundCardDetected = isSoundCardDetected;
            createSoundVariables(m_deviceIndex);
            for (int b = 0; b < NBSOUNDBANDS; b++)
            {
                m_subBands.Add(new SubBand());
            }
        }
        /// <summary>
        /// The formulas are the sound variables, for example: music.1, music.2, music....
        /// </summary>
        public List<VariableFormula> Formulas
        {
            get { return m_formulas; }
            set
            {
                if (m_formulas == value)
                {
                    return;
                }
                // Replacing the list rebinds every formula field through setFormulas; assigning
                // the same list object does nothing.
                setFormulas(value);
            }
        }
        /// <summary>
        /// Takes formulas in the same fixed order as createSoundVariables, so the list needs at
        /// least fourteen entries. If a list already exists, a list of a different length throws;
        /// for example, 14 current entries against 13 new ones.
        /// </summary>
        private void setFormulas(List<VariableFormula> formulas)
        {
            if (m_formulas.Count > 0 && formulas.Count != m_formulas.Count)
            {
                throw new Exception("Invalid number of sound variables in the formulas");
            }
            int i = 0;
            m_soundLow = formulas[i++];
            m_soundLowAvg = formulas[i++];
            m_soundLowBeat = formulas[i++];
            m_soundMid = formulas[i++];
            m_soundMidAvg = formulas[i++];
            m_soundMidBeat = formulas[i++];
            m_soundHi = formulas[i++];
            m_soundHiAvg = formulas[i++];
            m_soundHiBeat = formulas[i++];
            m_soundRMS = formulas[i++];
            m_soundRMSAvg = formulas[i++];
            m_soundRMSBeat = formulas[i++];
            m_starSoundBand = formulas[i++];
            m_maxAvgSoundBand = formulas[i++];
            // Stored last, so a failing index read above leaves the previous list in place.
            m_formulas = formulas;
        }
        // for example, if the analyser index is 0 then the sound var base name is music.1 so
        // the variables are: music.1, music.1.avg, music.1.beat, music.1.low, music.1.mid, etc
        private List<VariableFormula> createSoundVariables(int soundAnalyserIndex)
        {
            try
            {
                // Names are 1-based: analyser index 0 produces music.1, music.1.low.avg and so on.
                int n = soundAnalyserIndex + 1;
                string soundBaseName = "music." + n;
                m_soundLow = addSoundVariable(soundBaseName + ".low", "Instant music low frequency level.");
                m_soundLowAvg = addSoundVariable(soundBaseName + ".low.avg", "Average music low frequency level.");
                m_soundLowBeat = addSoundVariable(soundBaseName + ".low.beat", "Beat amplitude for the music low frequency level.");
                m_soundMid = addSoundVariable(soundBaseName + ".mid", "Instant mid music frequency level.");
                m_soundMidAvg = addSoundVariable(soundBaseName + ".mid.avg", "Average mid music frequency level.");
                m_soundMidBeat = addSoundVariable(soundBaseName + ".mid.beat", "Beat amplitude for the music mid frequency level.");
                m_soundHi = addSoundVariable(soundBaseName + ".hi", "Instant high music frequency level.");
                m_soundHiAvg = addSoundVariable(soundBaseName + ".hi.avg", "Average high music frequency level.");
                m_soundHiBeat = addSoundVariable(soundBaseName + ".hi.beat", "Beat amplitude for the music hi frequency level.");
                m_soundRMS = addSoundVariable(soundBaseName, "Instant music overall level.");
                m_soundRMSAvg = addSoundVariable(soundBaseName + ".avg", "Average music overall level.");
                m_soundRMSBeat = addSoundVariable(soundBaseName + ".beat", "Beat amplitude for the music overall frequency level.");
                m_starSoundBand = addSoundVariable(soundBaseName + ".starband", string.Format("The sound band index with the most beat. The Star! Index from {0} to {1}. ", 1, NBSOUNDBANDS));
                m_maxAvgSoundBand = addSoundVariable(soundBaseName + ".powerband", string.Format("The sound band index with the highest average. Index from {0} to {1}.", 1, NBSOUNDBANDS));
            }
            catch (Exception e)
            {
                // Any failure while building the variables is rethrown with the original as inner
                // exception.
                throw new Exception("Unexpected error initializing sound analyser", e);
            }
            // Returns the shared list that addSoundVariable has been appending to.
            return m_formulas;
        }
        /// <summary>
        /// This one must start or stop the analysis.
        /// </summary>
        public bool IsEnabled
        {
            get => m_isEnabled;
            set
            {
                m_isEnabled = value;
                // Enabling starts only when a sound card is detected and the analyser is not
                // already running. Disabling stops a running analyser.
                if (IsEnabled && IsSoundCardDetected && !IsRunning)
                {
                    start();
                }
                else if (!IsEnabled && IsRunning)
                {
                    stop();
                }
                else if (!IsEnabled && Status.HasErrors)
                {
                    // Disabling an analyser that is not running but still carries an error clears
                    // that error and notifies listeners.
                    Status.clearError();
                    triggerStateChange();
                }
            }
        }
        /// <summary>
        /// Set by start and stop, and also by the recorder status handlers.
        /// </summary>
        public bool IsRunning => m_isRunning;
        public bool IsSoundCardDetected
        {
            get => m_isSoundCardDetected; set { m_isSoundCardDetected = value; }
        }

        /// <summary>
        /// Used when the user removes the sound card from his configuration.
        /// </summary>
        public void setIsEmpty()
        {
            // Marks the slot as having no card and renames it; the recorder link is left as it is.
            IsSoundCardDetected = false;
            m_name = "Empty";
            triggerStateChange();
        }
        /// <summary>
        /// An user can rename a sound band by selecting another one.
        /// </summary>
        public event Constants.UserIndexChangeHandler UserIndexChange;
        public int UserIndex
        {
            get => m_userIndex;
            set
            {
                // UserIndexChange fires only on a real change, so loading an unchanged preference
                // raises nothing.
                if (value == m_userIndex)
                {
                    return;
                }
                m_userIndex = value;
                UserIndexChange?.Invoke(this, m_userIndex);
            }
        }

        public int DeviceIndex => m_deviceIndex;
        public event Constants.SoundAnalyserStateChangeHandler StateChange;
        /// <summary>
        /// Sub bands
        /// </summary>
        private class SubBand
        {
            /// <summary>
            /// frequencies offsets in fft bins
            /// </summary>
            public int freq1, freq2;
            /// <summary>
            /// Number of FFT bins aggregated into this band.
            /// </summary>
            public int nbFreqs;
            /// <summary>
            /// Averaged amplitude.
            /// </summary>
            public double energyAvg;
            /// <summary>
            /// An estimator of variance for the sound levels.
            /// </summary>
            public double energyVariance;
            /// <summary>
            /// Beat strength in [0, 100] when produced by computeBeatValue.
            /// </summary>
            public double beatValue;
            /// <summary>
            /// Level in percent with a peak-hold behaviour; see computeEnergyInstant.
            /// </summary>
            public double energyInstant;

            /// <summary>
            /// Smart update of the instant energy.
            /// </summary>
            public double computeEnergyInstant(double value, double deltaTimeSeconds)
            {
                // Uses the stored energyInstant as the previous value; the caller stores the
                // result.
                return computeEnergyInstant(value, energyInstant, deltaTimeSeconds);
            }
            /// <summary>
            /// Rises instantly and falls linearly at 400 units per second, but never below the new
            /// value. For example, previous 80, instant 30 and 0.05 s give max(80 - 20, 30) = 60.
            /// </summary>
            public static double computeEnergyInstant(double instant, double previous, double deltaTimeSeconds)
            {
                if (instant > previous)
                {
                    return instant; // get high instantly
                }
                else
                {
                    return Math.Max(previous - 400 * deltaTimeSeconds, instant);
                }
            }
        } // SubBand

        #region Public methods
        /// <summary>
        /// Starts the sound analysis.
        /// </summary>
        public void start()
        {
            // Restarting always goes through stop so old subscriptions are removed first. Without
            // a recorder nothing starts and IsRunning stays false.
            if (IsRunning)
            {
                stop();
            }
            if (m_recorder == null)
            {
                return;
            }
            try
            {
                // A fresh FFT object is created on each start.
                m_fft = new FFT();

                // Mirrors recorder status events into this analyser; stopRecorder removes these
                // handlers.
                m_recorder.Status.OnEvent += RecorderStatus_OnEvent;
                m_recorder.Status.OnEventCleared += RecorderStatus_OnEventCleared;

                startRecording();

                // Reached only when startRecording did not throw, so a successful start clears any
                // earlier error.
                Status.clearError();
                m_isRunning = true;
                triggerStateChange();
            }
            catch (Exception e)
            {
                // Failures, including recorder errors turned into exceptions by startRecording,
                // are kept in Status with the analyser name instead of propagating.
                m_isRunning = false;
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ExceptionError, "Error creating sound analyser " + m_name, e);
                triggerStateChange();
            }
        }
        /// <summary>
        /// Stops everything 
        /// </summary>
        public void stop()
        {
            // The running flag drops first; stopRecorder swallows its own exceptions, so the error
            // is still cleared and listeners still notified.
            m_isRunning = false;
            stopRecorder();
            Status.clearError();
            triggerStateChange();
        }
        /// <summary>
        /// Evaluates the sound variables (sound.freq etc) if the mixer is running.
        /// </summary>
        public void evaluate()
        {
            // nothing to do because the values are updated when the fft is computed
        }
        /// <summary>
        /// Information about the sound analyser.
        /// </summary>
        public SubsystemStatus Status => m_status;
        /// <summary>
        /// The unique name for this sound analyser. Eg: OEM USB Audio Device. This name is used to save the preferences.
        /// </summary>
        public string Name => m_name;
        /// <summary>
        /// Serializes the preferences about the soundcard.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            // Gain, auto gain, enabled state and user index are written as child values and the
            // frequency range as attributes; loadPreferences reads the same names.
            XmlHelpers.setChildValue(node, "volumeDB", VolumeDB);
            XmlHelpers.setChildValue(node, "autoGain", AutoGain);
            XmlHelpers.setChildValue(node, "autoGainUpDelaySeconds", AutoGainUpDelaySeconds);
            XmlHelpers.setChildValue(node, "isEnabled", IsEnabled);
            XmlHelpers.setChildValue(node, "userIndex", (double)m_userIndex);
            XmlHelpers.setAttribute(node, "upperFrequencyHz", UpperFrequencyHz);
            XmlHelpers.setAttribute(node, "lowerFrequencyHz", LowerFrequencyHz);
        }
        /// <summary>
        /// Parses the preferences.
        /// If not found, the default values are used.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            // A "volume" child holds a linear amplitude. When present, its dB conversion overrides
            // volumeDB; for example, 0.5 becomes about -6.02 dB. double.MinValue marks its
            // absence.
            double oldVolume = XmlHelpers.getOptionalChildAsDouble(node, "volume", double.MinValue);
            VolumeDB = XmlHelpers.getOptionalChildAsDouble(node, "volumeDB", VolumeDB);
            if (oldVolume != double.MinValue)
            {
                VolumeDB = dB(oldVolume);
            }
            // Defaults to true when missing, whatever the current setting.
            AutoGain = XmlHelpers.getOptionalChildAsBool(node, "autoGain", true);
            AutoGainUpDelaySeconds = XmlHelpers.getOptionalChildAsDouble(node, "autoGainUpDelaySeconds", AutoGainUpDelaySeconds);
            // The range is read straight into the fields, which skips the upper-limit adjustment
            // done in the UpperFrequencyHz setter. The bands are then reassigned and the event is
            // raised once.
            m_upperFrequencyHz = XmlHelpers.getOptionalAttributeAsInt(node, "upperFrequencyHz", m_upperFrequencyHz);
            m_lowerFrequencyHz = XmlHelpers.getOptionalAttributeAsInt(node, "lowerFrequencyHz", m_lowerFrequencyHz);
            assignFrequenciesToSubBands();
            FrequencyRangeChanged?.Invoke(this, new EventArgs());
            // Set through the properties, so enabling may start or stop the analysis and a changed
            // user index raises UserIndexChange.
            IsEnabled = XmlHelpers.getOptionalChildAsBool(node, "isEnabled", true);
            UserIndex = XmlHelpers.getOptionalChildAsInt(node, "userIndex", UserIndex);
        }
        /// <summary>
        /// The sound level is multiplied by this value before levels are computed.
        /// </summary>
        public double VolumeDB { get => m_volumeDB; set => m_volumeDB = Constants.restrainValue(value, -50, 50); }
        /// <summary>
        /// The volume computed if auto-gain is activated.
        /// </summary>
        public double ComputedVolumeDB { get => AutoGain ? AutoGainVolumeDB : m_volumeDB; }
        /// <summary>
        /// About all FFT bands.
        /// </summary>
        public int NbBands { get { return NBSOUNDBANDS; } }
        /// <summary>
        /// Returns the frequency limits of the FFT band from the band index.
        /// </summary>
        public void getFrequencies(int band, out double f1, out double f2)
        {
            // Bin width is SampleRate / fftLength, and the results are the frequencies of the
            // band's first and last bins. For example, 44100 / 2048 ≈ 21.53 Hz, so bins 5 to 6
            // give about 107.7 to 129.2 Hz. An invalid band or no recorder yields 0 and 0.
            f1 = f2 = 0;
            if (band < 0 || band >= NBSOUNDBANDS || m_recorder == null)
            {
                return;
            }
            double sr = m_recorder.SampleRate;
            double freqMult = sr / m_fftLength;
            f1 = freqMult * m_subBands[band].freq1;
            f2 = freqMult * m_subBands[band].freq2;
        }
        public event EventHandler FrequencyRangeChanged;
        /// <summary>
        /// Higher frequency in Hertz.
        /// </summary>
        public int UpperFrequencyHz
        {
            get => m_upperFrequencyHz;
            set
            {
                if (value == m_upperFrequencyHz)
                {
                    return; // <----
                }
                m_upperFrequencyHz = value;
                // The bands are reassigned first so the last band's real upper frequency can be
                // read back.
                assignFrequenciesToSubBands();
                // Check if the new range is useable
                getFrequencies(NBSOUNDBANDS - 1, out double f1, out double f2);
                // The stored limit is raised to what the 120 bands actually cover, because each
                // band needs at least one bin. At 44100 Hz with 2048 bins, asking for 1000 Hz
                // still gives 120 one-bin bands ending at bin 120, so the value becomes 2583. The
                // bands are not reassigned after this adjustment.
                m_upperFrequencyHz = Math.Max(m_upperFrequencyHz, (int)f2);
                FrequencyRangeChanged?.Invoke(this, new EventArgs());
            }
        }
        /// <summary>
        /// Lower frequency in Hertz.
        /// </summary>
        public int LowerFrequencyHz
        {
            get => m_lowerFrequencyHz;
            set
            {
                if (value == m_lowerFrequencyHz)
                {
                    return; // <----
                }
                // The lower limit is not adjusted; assignFrequenciesToSubBands caps the first bin
                // on its own.
                m_lowerFrequencyHz = value;
                assignFrequenciesToSubBands();
                FrequencyRangeChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Updates the sub bands values. This method is called by an other entity.
        /// </summary>
        /// <param name="instants">Instant energy for each sub band + RMS at the end.</param>
        /// <param name="averages">Smoothened value for each sub band + RMS at the end.</param>
        /// <param name="beats">How different is the instant value from the smooth vale.</param>
        public void setBandValues(List<float> instants, List<float> averages, List<float> beats, int starBand, int maxAvgBand)
        {
            // The lists hold one entry per sub band, then overall, low, mid and high at the next
            // four indexes; this differs from the order in m_formulas. If instants is shorter than
            // the band count, copying stops there and the summaries are left untouched.
            int index = 0;
            foreach (SubBand sb in m_subBands)
            {
                if (index >= instants.Count)
                {
                    return;
                }
                sb.energyInstant = instants[index];
                sb.energyAvg = averages[index];
                sb.beatValue = beats[index];
                ++index;
            }
            // -------------------------------------------
            // Summary bands
            // -------------------------------------------
            // RMS:
            m_soundRMS.Value = instants[index];
            m_soundRMSAvg.Value = averages[index];
            m_soundRMSBeat.Value = beats[index];
            ++index;
            // LOW
            m_soundLow.Value = instants[index];
            m_soundLowAvg.Value = averages[index];
            m_soundLowBeat.Value = beats[index];
            ++index;
            // MID
            m_soundMid.Value = instants[index];
            m_soundMidAvg.Value = averages[index];
            m_soundMidBeat.Value = beats[index];
            ++index;
            // HI
            m_soundHi.Value = instants[index];
            m_soundHiAvg.Value = averages[index];
            m_soundHiBeat.Value = beats[index];
            // STAR and MAX AVG
            m_starSoundBand.Value = starBand;
            m_maxAvgSoundBand.Value = maxAvgBand;

        }
        /// <summary>
        /// Used by the sound band UI widgets to update.
        /// Returned values are between 0 an 100.
        /// </summary>
        public double getAmplitude(int band, out double avg)
        {
            // An out-of-range band gives 0 for both values; otherwise both are limited to [0,
            // 100].
            if (band < 0 || band >= m_subBands.Count)
            {
                avg = 0;
                return 0;
            }
            avg = Constants.restrainValue(m_subBands[band].energyAvg, 0, 100);
            return Constants.restrainValue(m_subBands[band].energyInstant, 0, 100);
        }
        public double getBeat(int band)
        {
            if (band < 0 || band >= m_subBands.Count)
            {
                return 0;
            }
            // Returned as stored: computeBeatValue limits it to [0, 100], but setBandValues copies
            // the caller's value.
            return m_subBands[band].beatValue;
        }
        #endregion
        #region Serialized summary variables
        // all ranges are [0...100]
        public double Low => m_soundLow.Value;
        public double LowAvg => m_soundLowAvg.Value;
        public double Mid => m_soundMid.Value;
        public double MidAvg => m_soundMidAvg.Value;
        public double Hi => m_soundHi.Value;
        public double HiAvg => m_soundHiAvg.Value;
        public double RMS => m_soundRMS.Value;
        public double RMSAvg => m_soundRMSAvg.Value;
        /// <summary>
        /// Index in the full bands of the star band! [0, 119]
        /// </summary>
        public int StarBand => (int)m_starSoundBand.Value - 1;
        #endregion

        private void triggerStateChange()
        {
            StateChange?.Invoke();
        }
        /// <summary>
        /// Every variable is limited to 0 to 100. Appending in call order is what fixes the order
        /// setFormulas relies on.
        /// </summary>
        private VariableFormula addSoundVariable(string name, string description)
        {
            VariableFormula v = new VariableFormula(name);
            v.Description = description;
            v.setMinMax(0, 100);
            m_formulas.Add(v);
            return v;
        }
        private void startRecording()
        {
            // Links the recorder back to this analyser before starting the channel; a recorder
            // error after start becomes an exception that start's catch records.
            m_recorder.SoundAnalyser = this;
            m_recorder.start(m_channel);
            if (m_recorder.Status.HasErrors)
            {
                throw new Exception(m_recorder.Status.ToString());
            }
            // Ensure we have enough audio samples per event.
            m_fftLength = (int)Math.Pow(2, Math.Floor(Math.Log(m_recorder.SamplesPerEvent, 2)));
            // Buffers and bands depend on the new FFT length, so they are rebuilt here before any
            // samples arrive.
            initSoundAnalysis();
            // Averaging rates per full window of new samples; at 2048 bins and 44100 Hz they are
            // about 0.0906 down and 0.0836 up.
            m_subBandAveragerDown = 1.95 * m_fftLength / m_recorder.SampleRate;
            m_subBandAveragerUp = 1.8 * m_fftLength / m_recorder.SampleRate;
            // Subscribed last, because the sample handler uses the buffers and FFT created above.
            m_recorder.FormatChanged += m_recorder_FormatChanged;
            m_recorder.SamplesAvailable += m_recorder_SamplesAvailable;
        }
        /// <summary>
        /// Removes every handler that start added, stops the channel and unlinks the recorder; any
        /// exception is ignored so stop always completes.
        /// </summary>
        private void stopRecorder()
        {
            try
            {
                if (m_recorder != null)
                {
                    m_recorder.Status.OnEvent -= RecorderStatus_OnEvent;
                    m_recorder.Status.OnEventCleared -= RecorderStatus_OnEventCleared;
                    m_recorder.FormatChanged -= m_recorder_FormatChanged;
                    m_recorder.SamplesAvailable -= m_recorder_SamplesAvailable;
                    m_recorder.stop(m_channel);
                    m_recorder.SoundAnalyser = null;
                }
            }
            catch { }
        }
        private void m_recorder_FormatChanged()
        {
            // Runs on the WPF dispatcher. A full stop and start picks up the new sample rate and
            // samples-per-event, which change the FFT length and band bins.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                stop();
                start();
                m_name = m_recorder.Name + m_recorder.getChannelName(m_channel);
                triggerStateChange();
            }));
        }
        /// <summary>
        /// Prepares buffers used during sound analysis.
        /// </summary>
        private void initSoundAnalysis()
        {
            // The ring buffer holds exactly one FFT length, so each FFT reads the most recent
            // fftLength samples.
            m_fftInSamples = new double[m_fftLength];
            m_fftOutSamples = new double[m_fftLength];
            m_fftOutISamples = new double[m_fftLength];
            m_samplesRingBuffer = new RingBuffer<float>(m_fftLength);
            m_window = new double[m_fftLength];
            // The window must match the new length; the bands are then recomputed for the new bin
            // width.
            computeWindow();
            assignFrequenciesToSubBands();
            FrequencyRangeChanged?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Dispatch the FFT bins in each subband.
        /// </summary>
        private void assignFrequenciesToSubBands()
        {
            // Without a recorder there is no sample rate, so the bands keep their previous bins.
            if (m_recorder == null)
            {
                return;
            }
            int nbSubBands = m_subBands.Count;
            double sr = m_recorder.SampleRate;
            double freqMult = sr / m_fftLength;
            // The first bin lies just above the lower frequency, capped so that 120 one-bin bands
            // still fit below Nyquist. For example, 1 Hz with 21.53 Hz bins gives bin 1, and the
            // cap at 2048 is 903.
            int firstBin = Math.Min((int)(m_lowerFrequencyHz / freqMult) + 1, (m_fftLength / 2 - 1 - nbSubBands));
            int desiredUpperFrequencyHz = m_upperFrequencyHz;
            // At least one bin per band. For example, 5500 Hz gives ceil(255.4) = 256 bins, and
            // the next line turns that into min(1022, 256) when the first bin is 1.
            int maxDesirableFFTBins = (int)Math.Max(nbSubBands, Math.Ceiling(desiredUpperFrequencyHz / freqMult));
            maxDesirableFFTBins = Math.Min(m_fftLength / 2 - 1 - firstBin, maxDesirableFFTBins - firstBin + 1);
            // Finds the multiplier whose band sizes add up to that bin count.
            double subBandSizeMult = findSubBandSizeMult(maxDesirableFFTBins);
            int fftBin = firstBin;
            for (int group = 0; group < nbSubBands; group++)
            {
                // Band g gets ceil(mult * g²) bins, never fewer than one, so the lowest bands are
                // single bins and widths grow quadratically. Bands are contiguous: each starts
                // right after the previous one ends.
                int groupSize = (int)Math.Max(1, Math.Ceiling((subBandSizeMult * Math.Pow(group, 2))));
                SubBand sbi = m_subBands[group];
                sbi.freq1 = fftBin;
                sbi.nbFreqs = groupSize;
                sbi.freq2 = sbi.freq1 + (groupSize - 1);
                // Levels restart from zero because the bins changed; variance and beat keep their
                // values.
                sbi.energyAvg = 0;
                sbi.energyInstant = 0;
                fftBin += groupSize;
            }
            // The low range ends at the first band reaching past the bin of 120 Hz. With 21.53 Hz
            // bins that bin is 5, and if bands 0 to 5 are single bins starting at bin 1, band 5 is
            // the first to end above it.
            m_lastLowSubBandIndex = findFirstSubBandIndexWithFreq2HigherThan((int)(MAX_LOW_FREQ_HZ / freqMult));
            if (m_lastLowSubBandIndex == -1)
            {
                m_lastLowSubBandIndex = 2;
            }
            m_lastMidSubBandIndex = findFirstSubBandIndexWithFreq2HigherThan((int)(MAX_MID_FREQ_HZ / freqMult));
            if (m_lastMidSubBandIndex == -1)
            {
                // Only runs when no band reaches 3500 Hz. The index is then -1, so the expression
                // becomes 121 / 2 + low index; for example, 60 + 5 = 65.
                m_lastMidSubBandIndex = (m_subBands.Count - m_lastMidSubBandIndex) / 2 + m_lastLowSubBandIndex;
            }
        }

        /// <summary>
        /// Index in m_subBands of the first band with freq2 higher than [freq].
        /// </summary>
        private int findFirstSubBandIndexWithFreq2HigherThan(int freq)
        {
            // SubBand has no equality override, so IndexOf finds this same instance.
            SubBand foundBand = m_subBands.FirstOrDefault(sb => { return sb.freq2 > freq; });
            if (foundBand != null)
            {
                return m_subBands.IndexOf(foundBand);
            }
            return -1;
        }
        /// <summary>
        /// Returns the subBandSizeMult parameter that fits with the desired upper frequency limit.
        /// </summary>
        private double findSubBandSizeMult(int maxDesirableFFTBins)
        {
            int nbSubBands = m_subBands.Count;
            // Bisection starts from the bound where the band sizes without rounding add up to the
            // target, since the sum of g² over 120 bands is about 119³ / 3. For 256 bins that is
            // about 0.000456.
            double upperLimitMult = maxDesirableFFTBins / (Math.Pow(nbSubBands - 1, 3) / 3);
            double lowerLimitMult = 0;
            double noMatterSubBandSizeMult;

            double epsilon = 0.00001;
            while (Math.Abs(upperLimitMult - lowerLimitMult) > epsilon)
            {
                noMatterSubBandSizeMult = (upperLimitMult + lowerLimitMult) / 2;
                int lastBandIndex = computeLastSubBandBinIndex(noMatterSubBandSizeMult);
                // A larger total needs a smaller multiplier and a smaller total needs a larger
                // one; an exact total returns at once.
                if (lastBandIndex > maxDesirableFFTBins)
                {
                    upperLimitMult = noMatterSubBandSizeMult;
                }
                else if (lastBandIndex < maxDesirableFFTBins)
                {
                    lowerLimitMult = noMatterSubBandSizeMult;
                }
                else
                {
                    return noMatterSubBandSizeMult;
                }
            }
            // The lower bound is returned when no exact match is found; it is either 0 or a value
            // whose total stayed below the target.
            return lowerLimitMult;
        }
        private int computeLastSubBandBinIndex(double subBandSizeMult)
        {
            // Returns the total number of bins across all bands; a multiplier of 0 gives 120.
            int bin = 1;
            int nBands = m_subBands.Count;
            for (int band = 0; band < nBands; band++)
            {
                int linbandsize = (int)Math.Max(1, Math.Ceiling(subBandSizeMult * Math.Pow(band, 2)));
                bin += linbandsize;
            }
            return bin - 1;
        }
        /// <summary>
        /// Computes the Hann window.
        /// <see cref="https://en.wikipedia.org/wiki/Hann_function">Hann Window.</see> 
        /// </summary>
        private void computeWindow()
        {
            // For 2048 points the scale is sqrt(1/1024) = 0.03125.
            double scale_factor = Math.Sqrt(2.0 / m_fftLength);    // Scale to get user friendly (dB scale) values.
            for (int i = 0; i < m_fftLength; i++)
            {
                // Hann Window.
                double val = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / (m_fftLength - 1));
                m_window[i] = (val) * scale_factor;
            }
            m_window[m_fftLength - 1] = m_window[0];    // Duplicate first as the repeated point for a loop.
        }
        /// <summary>
        /// <see cref="LE2.Model.Sound.Recorder.SamplesAvailableHandler"/>
        /// </summary>
        private void m_recorder_SamplesAvailable(int channel, int nbSamples, float[] samples)
        {
            // The recorder can raise samples for other channels through the same event.
            if (channel != m_channel)
            {
                return;
            }
            // At most one FFT length is written, taken from the start of the block.
            int size = Math.Min(m_fftLength, nbSamples);
            m_samplesRingBuffer.write(samples, size);
            // The amount of time that the current fft represents.
            double deltaFFTtime = (double)size / m_fftLength;
            // Because the buffer is exactly fftLength long, the read index equals the write index,
            // so reading wraps through the samples from oldest to newest.
            computeFFT(m_samplesRingBuffer.Buffer, m_samplesRingBuffer.ComputeReadIndex(m_fftLength), deltaFFTtime);
            // The order matters: the FFT fills the spectrum and m_rms, the sub bands read the
            // spectrum, and the summaries read the bands and m_rms.
            computeSubBands(deltaFFTtime);
            evaluateSoundVariables(deltaFFTtime);
        }
        /// <summary>
        /// Compute FFT out of the m_bufferSamples.
        /// The FFT is ready in m_fftOutSamples and m_fftOutISamples.
        /// </summary>
        private void computeFFT(float[] ringBuffersamples, int firstIndex, double deltaFFTTime)
        {
            int nSamples = m_fftLength;
            int nRingBufferSamples = ringBuffersamples.Length;
            double new_value = 0;
            double avgSquaredAmplitude = 0;
            int index = firstIndex;
            for (int i = 0; i < nSamples; ++i)
            {
                if (index >= nRingBufferSamples)
                {
                    index = 0;
                }
                float val = ringBuffersamples[index];
                // The peak used by auto gain covers every sample in the window, including ones
                // already seen, until updateAutoGainVolume resets it.
                if (Math.Abs(val) > m_maxSampleValueForAutoGain)
                {
                    m_maxSampleValueForAutoGain = Math.Abs(val);
                }
                // RMS uses the raw samples; only the FFT input is windowed.
                avgSquaredAmplitude += val * val;
                m_fftInSamples[i] = val * m_window[i];
                ++index;
            }
            m_fft.TransformForward(m_fftInSamples, m_fftOutSamples, m_fftOutISamples);
            // Compute RMS amplitude.
            double deltaRMSTime = m_fftLength * deltaFFTTime / m_recorder.SampleRate;
            if (AutoGain)
            {
                updateAutoGainVolume(deltaRMSTime);
            }
            // For example, an RMS of 0.1 is -20 dB, and with -15 dB of gain that makes -35 dB,
            // which is then scaled against the -65 to -10 dB bounds.
            new_value = Constants.scaleToPercentRange(dB(Math.Sqrt(avgSquaredAmplitude / nSamples)) + ComputedVolumeDB, -65, -10);
            m_rms = SubBand.computeEnergyInstant(new_value, m_rms, deltaRMSTime);
        }

        private void updateAutoGainVolume(double deltaTimeSeconds)
        {
            // Auto gain runs in cycles: for 2 s after a reset the target can only fall, then it
            // follows the peak, and after 5 s the peak and timer restart.
            m_elapsedSecondsSinceResetForAutoGain += deltaTimeSeconds;
            double idealVolume = m_volumeTargetForAutoGainDB;
            if (m_maxSampleValueForAutoGain > 0)
            {
                double adjustmentdB = -28;
                // For example, a peak of 0.5 gives 6.02 - 28 = -21.98 dB, kept within [-50, 15].
                // With no peak since the reset, the target stays where it is.
                idealVolume = Constants.restrainValue(dB(1 / m_maxSampleValueForAutoGain) + adjustmentdB, -50, 15);
            }
            if (m_elapsedSecondsSinceResetForAutoGain < 2)
            {
                m_volumeTargetForAutoGainDB = Math.Min(m_volumeTargetForAutoGainDB, idealVolume);
            }
            else
            {
                m_volumeTargetForAutoGainDB = idealVolume;
                if (m_elapsedSecondsSinceResetForAutoGain > 5)
                {
                    m_maxSampleValueForAutoGain = 0;
                    m_elapsedSecondsSinceResetForAutoGain = 0;
                }
            }
            // The gain falls at a rate of 2 per second and rises at 1 / AutoGainUpDelaySeconds per
            // second. The ratio is capped at 1 so the gain never overshoots the target.
            double volumeMoveRatio;
            if (m_volumeTargetForAutoGainDB < AutoGainVolumeDB)
            {
                volumeMoveRatio = 2 * deltaTimeSeconds;
            }
            else
            {
                volumeMoveRatio = 1.0 / AutoGainUpDelaySeconds * deltaTimeSeconds;
            }
            volumeMoveRatio = Math.Min(1, volumeMoveRatio);
            // For example, a 10 s delay and 0.0232 s give a ratio of 0.00232, so going from -20
            // toward -15 lands at about -19.988 dB.
            AutoGainVolumeDB = m_volumeTargetForAutoGainDB * volumeMoveRatio + AutoGainVolumeDB * (1 - volumeMoveRatio);
        }

        private double dB(double amplitude)
        {
            // An amplitude of 0 gives negative infinity.
            return 20 * Math.Log10(amplitude);
        }
        /// <summary>
        /// Computes each band RMS using the m_fftOutSamples and m_fftOutISamples.
        /// </summary>
        private void computeSubBands(double deltaFFTTime)
        {
            // Hysteresis: another band must beat 1.5 times the current star band's variance to
            // take over. The threshold then rises as bands exceed it within this frame.
            m_maxVariance = m_subBands[m_maxVarianceSoundBandIndex].energyVariance * 1.5;
            int maxAvgSoundBand = 0;
            double maxAvgSoundBandAmplitude = double.MinValue;
            int i, j, sbCount = m_subBands.Count;
            double finalVal;
            double deltaRMSTime = m_fftLength * deltaFFTTime / m_recorder.SampleRate;
            double dBAmplificationLevel = ComputedVolumeDB;
            for (i = 0; i < sbCount; ++i)
            {
                finalVal = 0.0;
                for (j = m_subBands[i].freq1; j <= m_subBands[i].freq2; j++)
                {
                    double val = m_fftOutSamples[j] * m_fftOutSamples[j]
                                        + m_fftOutISamples[j] * m_fftOutISamples[j];
                    finalVal += val;
                }
                // The bins hold power, so 10 log10 is used. A silent band uses -200 dB instead of
                // negative infinity.
                finalVal = finalVal != 0 ? (10 * Math.Log10(finalVal)) + dBAmplificationLevel : -200.0;
                finalVal = Constants.scaleToPercentRange(finalVal, -55, 0);
                // The peak-hold instant feeds the average, variance and beat below.
                m_subBands[i].energyInstant = finalVal = m_subBands[i].computeEnergyInstant(finalVal, deltaRMSTime);
                m_subBands[i].energyAvg = computeNewAvg(finalVal, m_subBands[i].energyAvg, deltaFFTTime);
                if (m_subBands[i].energyAvg > maxAvgSoundBandAmplitude)
                {
                    maxAvgSoundBand = i;
                    maxAvgSoundBandAmplitude = m_subBands[i].energyAvg;
                }
                // Uses the average already updated in this frame.
                m_subBands[i].energyVariance = computeNewVariance(finalVal, m_subBands[i].energyAvg, m_subBands[i].energyVariance, deltaFFTTime);
                if (m_subBands[i].energyVariance > m_maxVariance && finalVal > m_subBands[i].energyAvg)
                {
                    m_maxVariance = m_subBands[i].energyVariance;
                    m_maxVarianceSoundBandIndex = i;
                }
                m_subBands[i].beatValue = computeBeatValue(finalVal, m_subBands[i].energyAvg);
            }
            // Both indexes are published 1-based.
            m_maxAvgSoundBand.Value = maxAvgSoundBand + 1;
            m_starSoundBand.Value = m_maxVarianceSoundBandIndex + 1;
        }
        /// <summary>
        /// Rising and falling use different rates. For example, with the 0.0836 rise rate and a
        /// full window, avg 50 and instant 70 give 51.67.
        /// </summary>
        private double computeNewAvg(double instant, double oldAvg, double deltaFFTTime)
        {
            if (instant > oldAvg)
            {
                return oldAvg * (1 - m_subBandAveragerUp * deltaFFTTime) + instant * m_subBandAveragerUp * deltaFFTTime;
            }
            else
            {
                return oldAvg * (1 - m_subBandAveragerDown * deltaFFTTime) + instant * m_subBandAveragerDown * deltaFFTTime;
            }
        }
        /// <summary>
        /// Moving average of the squared deviation, always at the rising rate.
        /// </summary>
        private double computeNewVariance(double instant, double avg, double oldVariance, double deltaFFTTime)
        {
            double diff = instant - avg;
            diff *= diff;
            return oldVariance * (1 - m_subBandAveragerUp * deltaFFTTime) + diff * m_subBandAveragerUp * deltaFFTTime;
        }
        private double computeBeatValue(double instant, double avg)
        {
            // Measures how far the instant level exceeds the larger of the average and 20, times
            // 7, limited to 0 to 100. For example, instant 60 and avg 50 give 70, and instant 25
            // and avg 10 give 35.
            return Constants.restrainValue(Math.Max(0, (instant - Math.Max(20, avg)) * 7), 0, 100);
        }

        private void evaluateSoundVariables(double deltaFFTTime)
        {
            try
            {
                // The three ranges are consecutive from band 0. For example, last low 5 and last
                // mid 60 give 6, 55 and 59 bands.
                int low_band_count = m_lastLowSubBandIndex + 1;
                int mid_band_count = m_lastMidSubBandIndex - m_lastLowSubBandIndex;
                int hi_band_count = NBSOUNDBANDS - low_band_count - mid_band_count;
                // LOW
                double value;
                double avg;
                int index = 0;
                computeSummaryBand(index, low_band_count, out value, out avg, ref m_lowStarBandIndex);
                index += low_band_count;
                m_soundLow.Value = value;
                m_soundLowAvg.Value = avg;
                m_soundLowBeat.Value = computeBeatValue(value, avg);
                // MID
                computeSummaryBand(index, mid_band_count, out value, out avg, ref m_midStarBandIndex);
                index += mid_band_count;
                m_soundMid.Value = value;
                m_soundMidAvg.Value = avg;
                m_soundMidBeat.Value = computeBeatValue(value, avg);
                // HI
                computeSummaryBand(index, hi_band_count, out value, out avg, ref m_hiStarBandIndex);
                m_soundHi.Value = value;
                m_soundHiAvg.Value = avg;
                m_soundHiBeat.Value = computeBeatValue(value, avg);
                m_soundRMS.Value = m_rms;
                // The previous average is read back from the formula, which therefore carries the
                // state.
                double rmsAvg = computeNewAvg(m_rms, m_soundRMSAvg.Value, deltaFFTTime);
                m_soundRMSAvg.Value = rmsAvg;
                m_soundRMSBeat.Value = computeBeatValue(m_rms, rmsAvg);
            }
            catch (Exception e)
            {
                // A failure is recorded in Status without stopping the analyser.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ExceptionError, "Error analysing music on " + m_name, e);
            }
        }
        private void computeSummaryBand(int from, int nbBands, out double amplitude, out double avg, ref int starBandIndex)
        {
            amplitude = 0;
            avg = 0;
            double max = -999999;
            // A star index kept from an earlier frame seeds the threshold with the same 1.5
            // hysteresis. An index below the range restarts at its first band.
            if (starBandIndex >= from)
            {
                max = m_subBands[starBandIndex].energyVariance * 1.5;
            }
            else
            {
                starBandIndex = from;
            }
            for (int i = from; i < from + nbBands; i++)
            {
                avg += m_subBands[i].energyAvg;
                amplitude += m_subBands[i].energyInstant;
                // A band takes over only while it is above its own average and its variance beats
                // the threshold.
                if (m_subBands[i].energyVariance > max && m_subBands[i].energyInstant > m_subBands[i].energyAvg)
                {
                    max = m_subBands[i].energyVariance;
                    starBandIndex = i;
                }
            }
            // Means over the range are limited to 0 to 100.
            avg /= nbBands;
            amplitude /= nbBands;
            avg = Constants.restrainValue(avg, 0, 100);
            amplitude = Constants.restrainValue(amplitude, 0, 100);
        }
        #region Ring buffer
        private class RingBuffer<T>
        {
            private int m_writeIndex = 0;
            private readonly T[] m_buffer = new T[] { };

            public RingBuffer(int size)
            {
                m_buffer = new T[size];
            }
            public void write(T[] data, int size)
            {
                // Copies up to the end of the buffer, then wraps to the start. For example, length
                // 2048, write index 1500 and 1024 samples give 548 at the end, 476 at the start,
                // and a new index of 476.
                int nFirst = Math.Min(size, m_buffer.Length - m_writeIndex);
                // Fill until the end of the ring buffer.
                Array.Copy(data, 0, m_buffer, m_writeIndex, nFirst);
                m_writeIndex += nFirst;
                if (nFirst < size)
                {
                    // Fill from the beginning of the ring buffer.
                    int second = Math.Min(m_buffer.Length, size - nFirst);
                    Array.Copy(data, nFirst, m_buffer, 0, second);
                    m_writeIndex = second;
                }
            }
            /// <summary>
            /// Start of the last size samples, wrapped into range; with size equal to the length it
            /// returns the write index.
            /// </summary>
            public int ComputeReadIndex(int size)
            {
                int index = m_writeIndex - size;
                if (index < 0)
                {
                    index += m_buffer.Length;
                }
                return index;
            }
            public T[] Buffer => m_buffer;
        }
        #endregion

        #region Recorder and Status
        private void RecorderStatus_OnEventCleared(SubsystemStatus.Event e)
        {
            // Recovery happens only when the recorder has no errors left and this analyser's error
            // is an unplugged input; the handlers are still attached, so analysis resumes.
            if (!m_recorder.Status.HasErrors && Status.Error != null && Status.Error.Class == SubsystemStatus.EventClass.UnpluggedAudioInput)
            {
                Status.clearError();
                m_isRunning = true;
                IsSoundCardDetected = true;
                triggerStateChange();
            }
        }
        private void RecorderStatus_OnEvent(SubsystemStatus.Event e)
        {
            // The recorder's error is copied and the analyser marked stopped and undetected, while
            // staying subscribed so OnEventCleared can revive it.
            if (m_recorder.Status.HasErrors)
            {
                Status.Error = m_recorder.Status.Error;
                m_isRunning = false;
                IsSoundCardDetected = false;
                triggerStateChange();
            }
        }
        #endregion
        /// <summary>
        /// Rates per full window of new samples, set in startRecording from the FFT length and
        /// sample rate.
        /// </summary>
        private double m_subBandAveragerDown;
        private double m_subBandAveragerUp;
        private FFT m_fft;
        private int m_deviceIndex;
        private int m_channel;
        private int m_userIndex;
        private Recorder m_recorder;
        /// <summary>
        /// Threshold rebuilt at the start of every computeSubBands call.
        /// </summary>
        private double m_maxVariance;
        /// <summary>
        /// Zero-based index of the star band, kept across frames for the hysteresis.
        /// </summary>
        private int m_maxVarianceSoundBandIndex = 0;
        // used to assign sound levels to the right range of values
        private int m_lowStarBandIndex = 0;
        private int m_midStarBandIndex = 0;
        private int m_hiStarBandIndex = 0;
        /// <summary>
        /// The bands used in the analysis.
        /// </summary>
        private List<SubBand> m_subBands = new List<SubBand>();
        private bool m_isSoundCardDetected;
        private bool m_isRunning;
        private bool m_isEnabled = true;
        /// <summary>
        /// The instant RMS.
        /// </summary>
        private double m_rms;
        private string m_name;

        /// <summary>
        /// Largest absolute sample since the last auto-gain reset.
        /// </summary>
        private float m_maxSampleValueForAutoGain = 0;
        private double m_elapsedSecondsSinceResetForAutoGain = 0;
        /// <summary>
        /// Starts at the same -15 dB as AutoGainVolumeDB, so the gain does not jump at first.
        /// </summary>
        private double m_volumeTargetForAutoGainDB = -15;
    }
}
