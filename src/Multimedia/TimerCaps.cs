using System;

namespace Multimedia
{
    /// <summary>
    /// Timer mode.
    /// </summary>
    public enum TimerMode
    {
        /// <summary>
        /// Timer event occurs once.
        /// </summary>
        OneShot = 0,
        /// <summary>
        /// Timer event occurs periodically.
        /// </summary>
        Periodic = 1
    }

    /// <summary>
    /// Timer capabilities.
    /// </summary>
    public struct TimerCaps
    {
        /// <summary>
        /// Smallest and largest timer period the system supports.
        /// </summary>
        public Int32 periodMin;
        public Int32 periodMax;
    }
}
