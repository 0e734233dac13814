/*
 * Drives the program's MIDI, sound and Wii remote code with no hardware attached. Raw MIDI
 * messages are pushed into a MidiInputDevice's private NAudio handler by reflection, and their
 * effect is read back by evaluating formulas whose parser carries the MidiManager's functions.
 * Calls to the manager's evaluate and afterEvaluate stand in for frames, so the tests of note and
 * control pulses interleave them with receive and eval in a fixed order. The sound analyser gets
 * synthetic sine samples from a Recorder subclass, and the Wii device reads a Wiimote state filled
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LE.Model;
using LE.Model.Midi;
using LE.Model.Sound;
using LE.Model.Wii;
using LE2.Model.Sound;
using MTPARSERCOMLib;
using NAudio.Midi;
using WiimoteLib;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>MIDI input through a MidiInputDevice's message handling, the sound analyser fed by a recorder's samples
    /// event, and the Wii remote variables, with no device.</summary>
    public class MidiTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test starts from a fresh
        /// console whose MidiManager holds no earlier notes or clocks.
        /// </summary>
        private readonly TestConsole m_console = new TestConsole();
        /// <summary>
        /// One lock shared by every formula that eval builds and by the WiiManager, standing in for
        /// the console's own lock.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>A formula whose parser has the MIDI functions, as Console.defineMidiFunctions gives them.</summary>
        private double eval(string expression)
        {
            // Each call builds a new parser and formula, evaluates it once against the manager's
            // current state, and fails the test on any parse or evaluation error before returning
            // the value.
            MidiManager m = m_console.MidiManager;
            var parser = new MTParser();
            FormulaFunctions.defineAll(parser);
            // The function objects come from the same MidiManager that the tests' devices write
            // to, so the formulas read what receive delivered.
            foreach (IMTFunction f in new[] { m.newGetMidiNoteFunction(), m.newGetControlFunction(), m.newGetMIDIControlReceivedFunction(),
                m.newGetMidiBPMFunction(), m.newGetMidiTimeCodeFunction() })
            {
                parser.defineFunc(f);
            }
            var formula = new ThreadSafeBaseFormula(parser, m_lock) { Name = "f", Formula = expression };
            // The range 0..10000 covers every value these tests expect, up to the 3723.28 seconds
            // of the time-code test.
            formula.setMinMax(0, 10000);
            formula.evaluate();
            Assert.Null(formula.Error);
            return formula.Value;
        }

        /// <summary>Hands raw MIDI messages to the device's MessageReceived handler, as NAudio's MidiIn does.</summary>
        private static void receive(MidiInputDevice device, params (int message, int timestamp)[] messages)
        {
            // Reflection reaches the private handler that NAudio's MidiIn would call, so no MIDI
            // port is opened; the sender argument is passed as null.
            MethodInfo handler = typeof(MidiInputDevice).GetMethod("m_device_MessageReceived", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var (message, timestamp) in messages)
            {
                // Messages are handled one at a time, in the order given, each with its own
                // timestamp.
                handler.Invoke(device, new object[] { null, new MidiInMessageEventArgs(message, timestamp) });
            }
        }

        /// <summary>
        /// Packs a short message the way NAudio's raw value holds it: status in the low byte, then
        /// the first and second data bytes; for example, raw(0x92, 60, 127) gives 0x7F3C92.
        /// </summary>
        private static int raw(int status, int data1, int data2 = 0) { return status | (data1 << 8) | (data2 << 16); }

        [Fact]
        public void NoteOnAndControllerReachMidiNoteAndMidiControl()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            receive(device, (raw(0x92, 60, 127), 0), (raw(0xB2, 7, 127), 1));
            // channel 3 (status 0x?2), note 60 and controller 7 are 1-based in formulas
            Assert.Equal(100, eval("midi.note(3, 61)"));
            // A velocity or controller value of 127 reads as 100, the top of the formulas' scale.
            Assert.Equal(100, eval("midi.control(3, 8)"));
            // The note arrived on channel 3 only, so channel 1 reads 0.
            Assert.Equal(0, eval("midi.note(1, 61)"));
        }

        [Fact]
        public void MidiClockGivesTheBeatsPerMinute()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            // 24 clocks a beat, one beat in 500 ms: 120 BPM, on the first free clock
            receive(device, Enumerable.Range(0, 25).Select(i => (0xF8, (int)(i * 500.0 / 24))).ToArray());
            // The 25 clocks give 24 intervals, exactly one beat; the timestamps are cut to whole
            // milliseconds and still give 120.
            Assert.Equal(120, eval("midi.clock.bpm(1)"));

            // 0xFC is MIDI Stop; after it the tempo reads 0.
            receive(device, (0xFC, 600));
            Assert.Equal(0, eval("midi.clock.bpm(1)"));
        }

        [Fact]
        public void TimeCodeQuarterFramesGiveTheClockTime()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            // 01:02:03 frame 5 at 25 fps (rate bits 01), in 8 quarter frames; 2 frames of delay are added
            int[] values = { 5, 0, 3, 0, 2, 0, 1, 0x2 };
            // Each 0xF1 data byte carries the piece type 0..7 in its high nibble and a four-bit
            // value in its low one; the index serves as both the type and the timestamp, so pieces
            // 0/1 give frame 5, 2/3 give second 3, 4/5 give minute 2 and 6/7 give hour 1 plus the
            // rate bits.
            receive(device, values.Select((v, type) => (raw(0xF1, (type << 4) | v), type)).ToArray());
            // 1 h + 2 min + 3 s = 3723 s, frame 5 at 25 fps adds 0.2 s, and the two delay frames
            // add 0.08 s, giving 3723.28.
            Assert.Equal(3600 + 120 + 3 + 0.2 + 0.08, eval("midi.clock.time(1)"), 3);
        }

        [Fact]
        public void ANoteOnAndOffWithinAFrameIsSeenForOneFrame()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            receive(device, (raw(0x90, 36, 127), 0), (raw(0x80, 36, 0), 1));
            // Before the manager's first evaluate the received note is not visible yet.
            Assert.Equal(0, eval("midi.note(1, 37)"));
            m_console.MidiManager.evaluate();
            // The first frame shows the note even though its note off has already arrived, so a
            // short hit is never lost.
            Assert.Equal(100, eval("midi.note(1, 37)"));
            m_console.MidiManager.evaluate();
            // The next frame applies the note off.
            Assert.Equal(0, eval("midi.note(1, 37)"));
        }

        [Fact]
        public void AControlPulsesForTheFrameAfterItIsReceived()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            MidiManager manager = m_console.MidiManager;
            receive(device, (raw(0xB0, 1, 10), 0));
            // afterEvaluate then evaluate close one frame and open the next; controller 1 is
            // addressed as 2 in formulas.
            manager.afterEvaluate(); manager.evaluate();
            Assert.Equal(100, eval("midi.control.onreceived(1, 2)"));
            manager.afterEvaluate(); manager.evaluate();
            // After another frame with no new message the pulse is gone.
            Assert.Equal(0, eval("midi.control.onreceived(1, 2)"));
        }

        [Fact]
        public void AllNotesOffClearsTheChannelOnly()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            // Note 10 goes on channels 1 and 2, then controller 123 (All Notes Off) is sent on
            // channel 1 only.
            receive(device, (raw(0x90, 10, 100), 0), (raw(0x91, 10, 100), 1), (raw(0xB0, 123, 0), 2));
            // Two frames pass, since a note released within a frame still shows for one, as the
            // test above shows.
            m_console.MidiManager.evaluate(); m_console.MidiManager.evaluate();
            Assert.Equal(0, eval("midi.note(1, 11)"));
            // A bound rather than a fixed value accepts velocity 100 on the formulas' scale.
            Assert.True(eval("midi.note(2, 11)") > 70);
        }

        [Fact]
        public void TheMidiInputModeReadsTheChosenNote()
        {
            var device = new MidiInputDevice(0, m_console.MidiManager);
            receive(device, (raw(0x91, 64, 127), 0));
            var mode = new FormulaMidiInputMode();
            // The channel and note are 0-based here; the expression built from them uses the
            // 1-based numbers.
            mode.set(FormulaMidiInputMode.EMessageType.note, 1, 64);
            Assert.Equal("midi.note(2,65)", mode.FormulaExpression);
            mode.Inverted = true;
            // With the note at full velocity, the inverted expression reads 0.
            Assert.Equal(0, eval(mode.FormulaExpression));
        }

        [Fact]
        public void TheSoundInputModeReadsTheOverviewVariables()
        {
            var mode = new FormulaSoundInputMode();
            // As the expressions show, the first argument picks the analyser by 0-based index, and
            // band indices 0, 1 and 2 give the whole level, the low band and the mid band.
            mode.set(1, new[] { 2 }, true, FormulaSoundInputMode.EValueMode.avg);
            Assert.Equal("music.2.mid.avg", mode.FormulaExpression);
            mode.set(0, new[] { 0, 1 }, true, FormulaSoundInputMode.EValueMode.cleanedBeat);
            // With two bands and cleanedBeat, the larger of their beats is passed through onbeat.
            Assert.Equal("onbeat(max(music.1.beat,music.1.low.beat))", mode.FormulaExpression);
            Assert.Equal(new[] { 0, 1 }, mode.Bands);
        }

        /// <summary>A recorder that hands out the samples a test gives it, as a sound card's recorder does.</summary>
        private class SamplesRecorder : Recorder
        {
            /// <summary>
            /// With 2048 samples an event at 44100 Hz, one FFT bin spans about 21.5 Hz, the width
            /// used to pick the band below.
            /// </summary>
            public override int SampleRate => 44100;
            public override int SamplesPerEvent => 2048;
            public override string Name => "test";
            public override void start(int channel) { }
            public override void stop(int channel) { }
            public override event SamplesAvailableHandler SamplesAvailable;
            public override event FormatChangedHandler FormatChanged;

            /// <summary>
            /// Fills nbEvents buffers with a sine; the sample index counts on from the first event,
            /// so the phase runs on unbroken across events. The one array is reused and raised
            /// synchronously on channel 0.
            /// </summary>
            public void play(double frequency, double amplitude, int nbEvents)
            {
                var samples = new float[SamplesPerEvent];
                for (int e = 0; e < nbEvents; e++)
                {
                    for (int i = 0; i < samples.Length; i++) samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * (e * samples.Length + i) / SampleRate));
                    SamplesAvailable?.Invoke(0, samples.Length, samples);
                }
            }
        }

        /// <summary>
        /// Reads the analyser formula with that name; First throws if there is none.
        /// </summary>
        private static double value(SoundAnalyser analyser, string name) { return analyser.Formulas.First(f => f.Name == name).Value; }

        [Fact]
        public void ASineFillsItsBandAndRaisesTheMidLevelAndBeat()
        {
            var recorder = new SamplesRecorder();
            var analyser = new SoundAnalyser(0, "Empty");
            analyser.setup(true);
            analyser.setRecorder(recorder, 0);
            analyser.start();
            Assert.True(analyser.IsRunning);

            // Twenty silent events leave every level at zero, so the sine that follows rises above
            // its average.
            recorder.play(1000, 0, 20);
            Assert.Equal(0, value(analyser, "music.1.mid"));
            recorder.play(1000, 0.5, 3);

            // The first band whose upper frequency plus one bin width passes 1000 Hz holds the
            // sine.
            int band = Enumerable.Range(0, analyser.NbBands).First(b => { analyser.getFrequencies(b, out double f1, out double f2); return f2 + 44100.0 / 2048 > 1000; }); // the band whose last FFT bin reaches 1 kHz
            double loudest = Enumerable.Range(0, analyser.NbBands).Max(b => analyser.getAmplitude(b, out double avg));
            Assert.True(loudest > 0);
            Assert.Equal(loudest, analyser.getAmplitude(band, out double bandAvg));
            // powerband is 1-based, so the band index is one lower.
            Assert.Equal(band + 1, value(analyser, "music.1.powerband"));
            Assert.True(value(analyser, "music.1.mid") > 0);
            // The 1 kHz sine lies in the mid range only, so the low and high levels stay 0.
            Assert.Equal(0, value(analyser, "music.1.low"));
            Assert.Equal(0, value(analyser, "music.1.hi"));
            // a sound after silence: the level jumps above its average, which is a beat
            Assert.True(value(analyser, "music.1") > value(analyser, "music.1.avg"));
            Assert.True(value(analyser, "music.1.beat") > 50);
        }

        [Fact]
        public void AWiiRemoteStateMapsToItsVariables()
        {
            var manager = new WiiManager();
            // setup() hangs the remotes' status under the manager's, which needs the WPF dispatcher: only its lock here
            typeof(WiiManager).GetField("m_lockObject", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, m_lock);
            // Index 1 is the remote number that getState is asked for below.
            var device = new WiiManager.WiiDevice(manager, 1);
            var wiimote = new Wiimote("hid#2");
            wiimote.WiimoteState.Battery = 80;
            wiimote.WiimoteState.ButtonState.A = true;
            wiimote.WiimoteState.NunchukState.Z = true;
            wiimote.WiimoteState.AccelState.Values.X = 1;
            // The state is filled before connect, so the first evaluate reads it.
            device.connect(wiimote);
            Assert.True(device.IsConnected);

            // One evaluate is one frame, and the smoothed axis takes one step.
            device.evaluate();
            Assert.Equal(100, manager.getState(1, "a"));
            Assert.Equal(0, manager.getState(1, "b"));
            Assert.Equal(100, manager.getState(1, "nunchuk.z"));
            // the axes are smoothed: a fifth of the way from 0 to the new position (+1 g = 100) each frame
            Assert.Equal(20, manager.getState(1, "x"), 3);
        }
    }
}
