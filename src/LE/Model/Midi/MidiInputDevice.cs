/*
 * Wraps an NAudio MidiIn port and turns incoming MIDI into MidiManager calls: notes and CCs become
 * intensities, timing clock becomes beat position and BPM, Start and Stop reset the transport, and
 * MTC quarter frames become a millisecond timecode. Setting Enabled connects or disconnects the
 * port, and connect and disconnect are serialized by m_deviceLock. Each refresh call judges
 * activity from the messages counted since the previous call. It also retries the connection up to
 * three times while an enabled port has never delivered a message. The nested MTC class collects
 * the eight quarter-frame pieces until one complete time can be computed.
 */
using NAudio.Midi;
using System;

namespace LE.Model.Midi
{
    public class MidiInputDevice : MidiDevice
    {

        MidiIn m_device;
        object m_deviceLock = new object();

        bool m_isEnabled = false;
        /// <summary>
        /// Set by any received message and cleared on disconnect; refresh uses it to decide whether
        /// to reconnect.
        /// </summary>
        bool m_hasReceivedFirstMessage;
        /// <summary>
        /// Count of messages since the last refresh; refresh converts it into m_isActive and resets
        /// it.
        /// </summary>
        int m_messagesReceivedCounter = 0;
        bool m_isActive;
        int m_nbReconnectRetries;

        /// <summary>
        /// MIDI clock sends 24 pulses per quarter note, which is the beat length used for the BPM
        /// measurement.
        /// </summary>
        const int NB_TIMING_MSG_PER_BEAT = 24;
        /// <summary>
        /// Timestamp of the pulse that opened the current beat window; BPM is measured from it.
        /// </summary>
        int m_firstTimingMessageTimeStamp = 0;
        int m_lastTimingMessageTimeStamp = 0;
        int m_nbTimingClockMessages = 0;

        /// <summary>
        /// -1 means the device is not attached to a clock, and refresh then skips its clock
        /// updates.
        /// </summary>
        int m_clockId = -1;
        int m_bpm = 0;

        /// <summary>
        /// Last decoded MTC time in milliseconds, including the delay compensation.
        /// </summary>
        long m_timeMs = 0;
        MTC m_mtc = new MTC();


        public MidiInputDevice(int midiDeviceIndex, MidiManager manager) : base(midiDeviceIndex, manager)
        {
        }

        public override void setup()
        {
            try
            {
                MidiInCapabilities info = MidiIn.DeviceInfo(m_midiDeviceIndex);

                m_name = info.ProductName;
                // The id concatenates the product id and product name; a failure to read device
                // info is stored in Status instead of being thrown.
                m_id = info.ProductId.ToString() + info.ProductName;
            }
            catch (Exception e)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, "Error initializing midi device", e);
            }
        }

        public override void refresh()
        {
            // Reconnects an enabled port that has never delivered a message, at most three times;
            // the retry count is only reset when the device is disabled.
            if (Enabled && !m_hasReceivedFirstMessage && m_nbReconnectRetries < 3)
            {
                m_nbReconnectRetries++;
                disconnect();
                connect();
            }

            // Activity means at least one message arrived since the previous refresh; the counter
            // is reset so the next call measures a fresh interval.
            m_isActive = m_messagesReceivedCounter > 0;
            m_messagesReceivedCounter = 0;

            // A silent input reports 0 BPM and beat position 0 to its clock, so a stale tempo does
            // not persist.
            if (!m_isActive)
            {
                m_bpm = 0;
                if( m_clockId != -1)
                {
                    m_manager.setBPM(m_bpm, m_clockId, this);
                    m_manager.setBeatPosition(0, m_clockId);
                }
            }
        }

        public override bool IsConnected { get { return m_device != null; } }
        /// <summary>
        /// Also counts messages received since the last refresh, so activity shows before refresh
        /// runs.
        /// </summary>
        public override bool IsActive { get { return m_isActive || (m_messagesReceivedCounter > 0); } }
        public override bool Enabled
        {
            get { return m_isEnabled; }
            set
            {
                // Setting the same value does nothing, so it neither reconnects nor raises
                // EnabledChange.
                if (m_isEnabled == value)
                {
                    return;
                }
                m_isEnabled = value;

                if (m_isEnabled)
                {
                    connect();
                }
                else
                {
                    disconnect();
                    // Resetting the counter gives the next enable three fresh reconnect attempts.
                    m_nbReconnectRetries = 0;
                }

                fireEnabledChange();
            }
        }

        public override int ClockId
        {
            get
            {
                return m_clockId;
            }
            set
            {
                m_clockId = value;
            }

        }

        public override int BPM
        {
            get
            {
                return m_bpm;
            }
        }

        public override long TimeCodeMs { 
            get 
            { 
                return m_timeMs; 
            }
        }


        public override void remove()
        {
            disconnect();
            this.Status.clear();
        }

        private void connect()
        {
            try
            {
                lock (m_deviceLock)
                {
                    // Already connected: nothing to do.
                    if (m_device != null)
                    {
                        return;
                    }
                    Status.clear();
                    m_device = new MidiIn(m_midiDeviceIndex);
                    m_device.MessageReceived += m_device_MessageReceived;
                    // Reset is called before Start when opening the port.
                    m_device.Reset();
                    m_device.Start();
                }
            }
            catch( NAudio.MmException e)
            {
                String msg = "Error connecting to midi input device " + Name;
                // MemoryAllocationError gets an extra hint in the message, as the text suggests
                // the port may be held by another application.
                if( e.Result == NAudio.MmResult.MemoryAllocationError)
                {
                    msg += ". Make sure the device isn't used by another application";
                }
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, msg, e);
            }
            catch (Exception e)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, "Error connecting to midi input device " + Name, e);
            }
        }

        private void disconnect()
        {
            try
            {
                lock (m_deviceLock)
                {
                    if (m_device == null)
                    {
                        return;
                    }

                    // The handler is removed and the field cleared before the port is stopped, so
                    // no late message is processed and IsConnected already reports false.
                    disconnectEvents();

                    MidiIn device = m_device;
                    m_device = null;
                    m_hasReceivedFirstMessage = false;
                    m_isActive = false;
                    m_messagesReceivedCounter = 0;

                    device.Stop();
                    device.Reset();
                    device.Close();

                    Status.clear();
                }
            }
            catch (Exception e)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, "Error disconnecting midi input device " + Name, e);
            }

        }

        void disconnectEvents()
        {
            if (m_device != null)
            {
                m_device.MessageReceived -= m_device_MessageReceived;
            }
        }

        private void m_device_Closed(object sender, EventArgs e)
        {
            if (m_device != null)
            {
                disconnectEvents();
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, "Device closed", "Looks like it's been disconnected.");
                m_device = null;
            }
        }

        private void M_device_ExceptionReceived(object sender, Exception e)
        {
            if ( m_device != null)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Device, "Device Exception", e);
            }
        }

        private void m_device_MessageReceived(object sender, MidiInMessageEventArgs e)
        {
            // Counted for every message, including raw ones with no parsed MidiEvent, so MTC alone
            // keeps the device active.
            m_messagesReceivedCounter++;
            m_hasReceivedFirstMessage = true;

            if (e.MidiEvent != null)
            {
                {
                    // NAudio channels are 1-based, hence the -1; NoteOn and KeyAfterTouch both set
                    // the note intensity from the event's velocity value.
                    if (e.MidiEvent.CommandCode == MidiCommandCode.NoteOn || e.MidiEvent.CommandCode == MidiCommandCode.KeyAfterTouch)
                    {
                        NoteEvent ev = e.MidiEvent as NoteEvent;
                        if (ev != null)
                        {
                            m_manager.setNoteIntensity(ev.Channel - 1, (byte)ev.NoteNumber, (byte)ev.Velocity);
                        }
                    }
                    else if (e.MidiEvent.CommandCode == MidiCommandCode.NoteOff)
                    {
                        NoteEvent ev = e.MidiEvent as NoteEvent;
                        if (ev != null)
                        {
                            // Note off always sets intensity 0, regardless of its velocity.
                            m_manager.setNoteIntensity(ev.Channel - 1, (byte)ev.NoteNumber, 0);
                        }
                    }
                    else if (e.MidiEvent.CommandCode == MidiCommandCode.ControlChange)
                    {
                        ControlChangeEvent cc = e.MidiEvent as ControlChangeEvent;
                        if (cc != null)
                            if (cc.Controller == MidiController.AllNotesOff)
                            {
                                m_manager.onAllNotesOff(e.MidiEvent.Channel - 1);
                            }
                            else if (cc.Controller == MidiController.ResetAllControllers)
                            {
                                m_manager.onAllControlsOff(e.MidiEvent.Channel - 1);
                            }
                            else
                            {
                                m_manager.setControlIntensity(e.MidiEvent.Channel - 1, (int)cc.Controller, (byte)cc.ControllerValue);
                            }
                    }
                    else if (e.MidiEvent.CommandCode == MidiCommandCode.TimingClock)
                    {
                        // The first pulse of a window stores the start timestamp for the BPM
                        // measurement.
                        if (m_nbTimingClockMessages == 0)
                        {
                            m_firstTimingMessageTimeStamp = e.Timestamp;
                        }

                        // Position falls by 1/24 per pulse, offset by one pulse (0.5/12 = 1/24).
                        // At count 0 it is about 1.042, at count 12 about 0.542, and at count 24
                        // about 0.042.
                        m_manager.setBeatPosition(1 - (((double)m_nbTimingClockMessages)/NB_TIMING_MSG_PER_BEAT) + (0.5/12), m_clockId);
                        m_nbTimingClockMessages++;

                        // Only the 25th pulse closes a window, because 25 pulses span 24
                        // intervals, one full beat. For example, 500 ms from the first to the 25th
                        // pulse gives 60000/500 = 120 BPM, rounded by the +0.5.
                        if (m_nbTimingClockMessages > NB_TIMING_MSG_PER_BEAT)
                        {
                            int nbMilliseconds = e.Timestamp - m_firstTimingMessageTimeStamp;
                            // A zero or negative elapsed time is skipped, which also avoids
                            // dividing by zero.
                            if( nbMilliseconds > 0)
                            {
                                m_bpm = (int)(60*1000.0/nbMilliseconds + 0.5);
                                m_manager.setBPM(m_bpm, m_clockId, this);
                            }
                            m_firstTimingMessageTimeStamp = e.Timestamp;
                            // Count restarts at 1 because this pulse also opens the next window;
                            // the next pulse then reports position 1.
                            m_nbTimingClockMessages = 1;
                        }

                        m_lastTimingMessageTimeStamp = e.Timestamp;
                    }
                    else if( e.MidiEvent.CommandCode == MidiCommandCode.StartSequence)
                    {
                        // Start restarts the pulse count so the next clock opens a new beat at
                        // position 0.
                        m_nbTimingClockMessages = 0;
                        m_manager.setBeatPosition(0, m_clockId);
                    }
                    else if( e.MidiEvent.CommandCode == MidiCommandCode.StopSequence)
                    {
                        // Stop clears the tempo and position, and releases all notes on every
                        // channel.
                        m_nbTimingClockMessages = 0;
                        m_bpm = 0;
                        m_manager.setBPM(m_bpm, m_clockId, this);
                        m_manager.setBeatPosition(0, m_clockId);
                        sendAllNotesOffOnAllChannels();
                    }
                    else if (e.MidiEvent.CommandCode == MidiCommandCode.MetaEvent)
                    {
                        // Status 0xFF, which NAudio reports as MetaEvent, clears notes and
                        // controls on every channel.
                        sendAllNotesOffOnAllChannels();
                        sendAllControlsOffOnAllChannels();
                    }
                }
            }
            else
            {
                // Raw messages carry the status in the lowest byte and the first data byte in the
                // next one.
                int status = e.RawMessage & 0x000000FF;
                int data1 = (e.RawMessage & 0x0000FF00) >> 8;

                switch (status)
                {
                    case 0xF1:   // MIDI time code quarter frame
                        {
                            // A quarter-frame data byte holds the piece number (0–7) in its high
                            // nibble and a 4-bit value in its low nibble.
                            int type = (data1 & 0xF0) >> 4;
                            int val = data1 & 0x0F;

                            switch (type)
                            {
                                case 0:
                                    m_mtc.FramesLow = val;
                                    break;
                                case 1:
                                    m_mtc.FramesHi = val;
                                    break;
                                case 2:
                                    m_mtc.SecondsLow = val;
                                    break;
                                case 3:
                                    m_mtc.SecondsHi = val;
                                    break;
                                case 4:
                                    m_mtc.MinutesLow = val;
                                    break;
                                case 5:
                                    m_mtc.MinutesHi = val;
                                    break;
                                case 6:
                                    m_mtc.HoursLow = val;
                                    break;
                                case 7:
                                    {
                                        // Piece 7 carries the frame-rate code in bits 1–2 and the
                                        // top hour bit in bit 0. Code 0 gives 24 fps, code 1 gives
                                        // 25, and codes 2 and 3 give 30.
                                        int rate = (val & 0x6) >> 1;
                                        m_mtc.FPS = 25;
                                        if( rate == 0)
                                        {
                                            m_mtc.FPS = 24;
                                        }
                                        if (rate == 1)
                                        {
                                            m_mtc.FPS = 25;
                                        }
                                        if ((rate == 2) || (rate == 3))
                                        {
                                            m_mtc.FPS = 30;
                                        }
                                        m_mtc.HoursHi = val & 0x01;
                                        // A time is computed only if all eight pieces arrived
                                        // since the last reset. The reset happens either way, so
                                        // one missing piece drops the whole frame.
                                        if( m_mtc.IsValid)
                                        {
                                            m_timeMs = m_mtc.TimeMs;
                                            // Time 0 gets no compensation; at 25 fps the two-frame
                                            // delay adds 80 ms.
                                            if ( m_timeMs > 0)
                                            {
                                                // there's 2 frames worth of delay when receiving timecodes
                                                m_timeMs += (int)((2.0/m_mtc.FPS)*1000);
                                            }
                                            m_manager.setTimeCode(m_timeMs, m_clockId, this);
                                        }
                                        m_mtc.reset();
                                    }
                                    break;

                            }

                        }
                        break;
                }
            }


            // Any received message clears a previously reported error.
            Status.clearError();
        }

        void sendAllNotesOffOnAllChannels()
        {
            for( int ch = 0; ch < MidiManager.NB_CHANNELS; ch++)
            {
                m_manager.onAllNotesOff(ch);
            }
        }

        void sendAllControlsOffOnAllChannels()
        {
            for (int ch = 0; ch < MidiManager.NB_CHANNELS; ch++)
            {
                m_manager.onAllControlsOff(ch);
            }
        }


        /////////////////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////////////////

        private class MTC
        {
            /// <summary>
            /// -1 marks a piece not yet received since the last reset, which IsValid checks.
            /// </summary>
            public int FramesLow { get; set; } = -1;
            public int FramesHi { get; set; } = -1;
            public int SecondsLow { get; set; } = -1;
            public int SecondsHi { get; set; } = -1;
            public int MinutesLow { get; set; } = -1;
            public int MinutesHi { get; set; } = -1;
            public int HoursLow { get; set; } = -1;
            public int HoursHi { get; set; } = -1;
            public int FPS { get; set; } = 25;

            public bool IsValid {
                get {
                    return FramesLow != -1 && FramesHi != -1 && SecondsLow != -1 && SecondsHi != -1
                        && MinutesLow != -1 && MinutesHi != -1 && HoursLow != -1 && HoursHi != -1;
                }
            }

            public void reset()
            {
                FramesLow = FramesHi = SecondsLow = SecondsHi = MinutesLow  = MinutesHi = HoursLow  = HoursHi = -1;
            }

            public long TimeMs
            {
                get {
                    // Each field joins its high and low pieces as (hi << 4) + low. For example,
                    // seconds pieces hi 1 and low 14 give 30; frames pieces hi 1 and low 4 give
                    // 20, which at 25 fps is 800 ms. So 0 h 1 m 30 s 20 f comes to 90800 ms.
                    int h = (HoursHi << 4) + HoursLow;
                    int m = (MinutesHi << 4) + MinutesLow;
                    int s = (SecondsHi << 4) + SecondsLow;
                    int frames = (FramesHi << 4) + FramesLow;
                    int ms = (int)((((double)frames)/(double)FPS)*1000.0);
                    return (long)TimeSpan.FromMilliseconds(0).Add( new TimeSpan(h,m,s)).Add(TimeSpan.FromMilliseconds(ms)).TotalMilliseconds;
                }
            }
        }

    }
}
