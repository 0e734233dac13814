namespace LE.Model
{
    /// <summary>Where a DMX universe's frames go (a network protocol, a USB interface, nowhere).</summary>
    public interface IDMXWriter
    {
        /// <summary>
        /// Raised when Name changes, since a writer's name can change while it exists.
        /// </summary>
        event Constants.DMXWriterNameChangeHandler NameChange;
        string Name { get; }
        string Group { get; }
        void open();
        bool CanSendFrame { get; }
        /// <summary>Send every frame, even when nothing changed.</summary>
        bool AlwaysSend { get; }
        void sendFrame(byte[] buffer);
        int MaxFramesPerSecond { get; }
        int FramesPerSecond { get; set; }
        SubsystemStatus Status { get; }
        void stop();
    }

    /// <summary>The 512 channel values of a universe.</summary>
    public interface IDMXBuffer
    {
        void setValue(int channel, byte value);
        /// <summary>
        /// Three channels in one call, matching the three bytes of writeBytes.
        /// </summary>
        void setValues(int channel, byte value, byte value2, byte value3);
    }

    /// <summary>Writes a 0-100% value on one channel, or on two (16 bits, coarse byte first or last).</summary>
    public interface IDMXChannelWriter
    {
        void write(int channel, double value, IDMXBuffer dmx);
        void writeBytes(int channel, byte v1, byte v2, byte v3, IDMXBuffer dmx);
        /// <summary>
        /// Either 1 or 2, the number of channels written from the given channel onward.
        /// </summary>
        int NbChannels { get; }
    }
}
