namespace LE.Model
{
    /// <summary>A device that receives DMX: the last frame received is copied into the buffer.</summary>
    public interface IDMXReader
    {
        /// <summary>
        /// The caller's array receives the frame, so one array can serve every call.
        /// </summary>
        void receive(byte[] buffer);
    }
}
