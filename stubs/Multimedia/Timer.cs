// Stand-in for the multimedia timer library (namespace Multimedia, a winmm timer wrapper), which is not served:
// a managed periodic timer on its own thread with only the members the program calls. TimerMode and TimerCaps come from
// the first commit's leftover of that library (src/Multimedia/TimerCaps.cs), compiled here.
using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public sealed class Timer : IDisposable
    {
        private Thread m_thread;
        private volatile bool m_running;
        private int m_period = 1;

        public event EventHandler Tick;

        /// <summary>Milliseconds between two ticks.</summary>
        public int Period
        {
            get { return m_period; }
            // Out-of-range periods are clamped to 1..1000000 here, where the winmm-based library's
            // Timer throws ArgumentOutOfRangeException.
            set { m_period = Math.Max(MinPeriod, Math.Min(MaxPeriod, value)); }
        }

        public int MinPeriod { get { return 1; } }
        public int MaxPeriod { get { return 1000000; } }

        /// <summary>Accepted for compatibility: the managed timer's resolution is the scheduler's.</summary>
        public int Resolution { get; set; }

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        public bool IsRunning { get { return m_running; } }

        public void Start()
        {
            if (m_running) return;
            m_running = true;
            m_thread = new Thread(run) { IsBackground = true, Name = "Multimedia.Timer" };
            m_thread.Start();
        }

        public void Stop()
        {
            m_running = false;
            if (m_thread != null && m_thread != Thread.CurrentThread) m_thread.Join();
            m_thread = null;
        }

        private void run()
        {
            Stopwatch watch = Stopwatch.StartNew();
            long next = m_period;
            while (m_running)
            {
                long wait = next - watch.ElapsedMilliseconds;
                if (wait > 1) Thread.Sleep((int)wait - 1);
                else if (wait > 0) Thread.SpinWait(1000);
                else
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                    if (Mode == TimerMode.OneShot) { m_running = false; break; }
                    next += m_period;
                    if (next < watch.ElapsedMilliseconds) next = watch.ElapsedMilliseconds + m_period;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
