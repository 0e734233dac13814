using System;
using System.Windows.Threading;

namespace SnappyFiltering
{
    /// <summary>
    /// Runs an action once, on the dispatcher of the thread that created it, after a delay; each Defer call
    /// restarts the delay, so a burst of calls runs the action once, after the last one.
    /// </summary>
    public class DeferredAction : IDisposable
    {
        private readonly Action m_action;
        private readonly Dispatcher m_dispatcher;
        private DispatcherTimer m_timer;

        private DeferredAction(Action action)
        {
            m_action = action;
            // The action runs on the creating thread's dispatcher, so that thread must run a
            // dispatcher loop or the action never runs.
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_timer = new DispatcherTimer(DispatcherPriority.Normal, m_dispatcher);
            m_timer.Tick += timer_Tick;
        }

        public static DeferredAction Create(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            return new DeferredAction(action);
        }

        /// <summary>Runs the action after the delay, unless Defer is called again before (which restarts the delay).</summary>
        public void Defer(TimeSpan delay)
        {
            // Calls from other threads are re-posted, so the timer is only used on its own thread
            // and needs no lock.
            if (!m_dispatcher.CheckAccess())
            {
                m_dispatcher.BeginInvoke(new Action(() => Defer(delay)));
                return;
            }

            // After Dispose the timer is null, so Defer does nothing.
            if (m_timer == null)
                return;

            m_timer.Stop();
            m_timer.Interval = delay;
            m_timer.Start();
        }

        /// <summary>Cancels a pending run; the action will not run any more.</summary>
        public void Dispose()
        {
            if (!m_dispatcher.CheckAccess())
            {
                m_dispatcher.BeginInvoke(new Action(Dispose));
                return;
            }

            if (m_timer == null)
                return;

            m_timer.Stop();
            m_timer.Tick -= timer_Tick;
            m_timer = null;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes one Defer run the action once rather than at every interval.
            m_timer?.Stop();
            m_action();
        }
    }
}
