/*
 * Abstract base for a MIDI device tied to a device index and a MidiManager. Subclasses supply
 * setup, refresh, connection and activity state, the enabled flag and removal. The defaults report
 * no clock (-1), 0 BPM and 0 ms of timecode, ignore ClockId assignment and send nothing.
 * fireEnabledChange raises EnabledChange for any subscribers.
 */
using System;

namespace LE.Model.Midi
{
    public abstract class MidiDevice
    {

        protected MidiManager m_manager;
        protected SubsystemStatus m_status = new SubsystemStatus();
        protected string m_id;
        protected string m_name;
        protected int m_midiDeviceIndex;

        public MidiDevice( int midiDeviceIndex, MidiManager manager)
        {
            m_midiDeviceIndex = midiDeviceIndex;
            m_manager = manager;
        }

        public abstract void setup();
        public abstract void refresh();

        public String Name { get { return m_name; } }
        public String Id { get { return m_id; } }
        public SubsystemStatus Status { get { return m_status; } }
        public abstract bool IsConnected { get; }
        public abstract bool IsActive { get; }
        public abstract bool Enabled { get; set; }
        /// <summary>
        /// The setter ignores the value by default, so only subclasses that override it can be
        /// attached to a clock.
        /// </summary>
        public virtual int ClockId { get { return -1; } set { } }
        public virtual int BPM { get { return 0; } }
        public virtual long TimeCodeMs { get { return 0; } }

        public virtual void send(NAudio.Midi.MidiMessage message)
        {
        }

        public abstract void remove();

        public delegate void EnabledChangeHandler(MidiDevice device);
        public event EnabledChangeHandler EnabledChange;

        protected void fireEnabledChange()
        {
            if( EnabledChange != null)
            {
                EnabledChange(this);
            }
        }
    }
}
