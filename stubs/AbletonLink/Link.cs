// Stand-in for the Ableton Link library (native C++ SDK, no NuGet; its real protocol is UDP multicast, not used here):
// a session of its own that is never connected to peers, with a local clock at the session tempo.
using System;
using System.Diagnostics;

namespace AbletonLink
{
    public class Link
    {
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private double m_beatOrigin, m_timeOrigin, m_tempo;

        public Link(double tempo) { m_tempo = tempo; }

        public bool Enabled { get; set; }
        /// <summary>Peers in the session: none, this stand-in never connects.</summary>
        public int NumPeers { get { return 0; } }
        public bool IsConnected { get { return false; } }

        public double Tempo
        {
            get { return m_tempo; }
            set { m_beatOrigin = beatAtTime(Seconds); m_timeOrigin = Seconds; m_tempo = value; }
        }

        public double Seconds { get { return m_clock.Elapsed.TotalSeconds; } }

        public double beatAtTime(double seconds) { return m_beatOrigin + (seconds - m_timeOrigin) * m_tempo / 60.0; }

        /// <summary>Position in the bar of quantum beats, 0 to quantum.</summary>
        public double phaseAtTime(double seconds, double quantum)
        {
            double beat = beatAtTime(seconds);
            return quantum <= 0 ? 0 : beat - Math.Floor(beat / quantum) * quantum;
        }
    }
}
