/*
 * Runs a console's evaluation on a periodic multimedia timer at a target frame rate, tracking
 * overruns and estimating spare CPU. start launches a background thread that initializes the
 * console, starts the frame stopwatch, configures the timer and starts it. Each tick skips if it
 * arrives too soon after the last frame; otherwise it evaluates, records any error in Status and
 * updates the free-CPU estimate. stop and Dispose halt the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using LE.Model;

namespace LE
{
    class Player : IDisposable
	{
        /// <summary>
        /// Counts consecutive ticks skipped as too early, and is reset by each frame that runs.
        /// </summary>
        int m_nbTooEarlyTicks = 0;
		Stopwatch m_innerLoopStopWatch = new Stopwatch();
		Stopwatch m_frameLimiterStopWatch = new Stopwatch();
		IConsole m_console;
		double m_freeCpuPercent;
		bool m_overflow;
		/// <summary>
		/// Ticks use this default to compute their period, but it reaches the timer only when
		/// FramesPerSecond is set.
		/// </summary>
		double m_nbFramesPerSecond = 33;

		public Player(IConsole console)
		{
			m_console = console;
			m_timer = new Multimedia.Timer();
		}
		
		SubsystemStatus m_status = new SubsystemStatus();
		
		public SubsystemStatus Status { get { return m_status; } }
		
		public void start()
		{
			new Thread(new ThreadStart(startupThread)) { IsBackground = true, Name = "PlayerStartup" }.Start();
		}

		void m_timer_Tick(object sender, EventArgs e)
		{
            if (Thread.CurrentThread.Priority != ThreadPriority.Highest) Thread.CurrentThread.Priority = ThreadPriority.Highest;

            var innerLoopStopWatch = m_innerLoopStopWatch;
            // At 33 frames per second the period is 30 ms.
            int periodMs = (int)(1000d / m_nbFramesPerSecond);


            long lastWaitingDuration = m_frameLimiterStopWatch.ElapsedMilliseconds;
            // The stopwatch is not restarted on a skip, so waiting time accumulates: with a 30 ms
            // period, a tick under 25 ms is skipped. More than ten straight skips while running
            // flag overflow with no free CPU.
            if (lastWaitingDuration == 0 || lastWaitingDuration < periodMs - 5)
            {
                m_nbTooEarlyTicks++;
                if (m_nbTooEarlyTicks > 10 && !m_console.Paused)
                {
                    m_overflow = true;
                    m_freeCpuPercent = 0;
                }
                return;

            }

            m_nbTooEarlyTicks = 0;

            // Restarted only when a frame actually runs, so the next tick measures time since this
            // frame began.
            m_frameLimiterStopWatch.Restart();
            innerLoopStopWatch.Restart();

            try
            {
                m_console.evaluate();

                Status.clearError();
            }
			
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error in the player loop", Constants.formatException(ex, " > ") + ". Stack: " + Constants.formatStackTrace(ex, " > "));
			}

            // Computation time / frequency

            if (!m_console.Paused)
            {
                var duration = innerLoopStopWatch.ElapsedMilliseconds;
                m_overflow = duration > periodMs;
                if (m_overflow)
                {
                    // A frame that is late but still under period * multiplier is tolerated.
                    if (duration < periodMs * m_console.SimulationFramesPerSecondMultiplier)
                    {
                        // Accepts approximatively one late each 20 turns :
                        m_freeCpuPercent = 5d / 100d;
                    }
                    else
                    {
                        m_freeCpuPercent = 0;
                    }
                }
                else
                {
                    // This is a moving average weighting the old estimate 95% and this frame 5%: a
                    // 30 ms period and 12 ms duration give 60% free, so from 0 the estimate
                    // becomes 3.
                    m_freeCpuPercent = m_freeCpuPercent * (95d / 100d) + (periodMs - duration) / (double)periodMs * 100 * (5d / 100d);
                }
            }
            else
            {
                m_overflow = false;
                // While the console is paused, the player reports no overflow and full free CPU.
                m_freeCpuPercent = 100;
            }
		}
		
		public void stop()
		{
			if (m_timer.IsRunning) m_timer.Stop();
        }
		
		public double FramesPerSecond
		{
			get { return m_nbFramesPerSecond; }
			set 
			{
                if (value < 2) value = 2;
                m_nbFramesPerSecond = value;
				// The period is clamped to the timer's range and truncated to whole milliseconds,
				// and the rate is recomputed from it: 33 gives 30 ms, so 33.33 frames per second.
				m_timer.Period = (int)Constants.restrainValue(1000 / m_nbFramesPerSecond, m_timer.MinPeriod, m_timer.MaxPeriod);
				m_nbFramesPerSecond = 1000d / m_timer.Period;
			}
		}
		
		public int FreeCPUPercent
		{
			get
			{
				return (int)m_freeCpuPercent;
			}
		}
		
		Multimedia.Timer m_timer;
		
		void startupThread()
		{
			try
			{
				m_console.firstInitialization();
				m_frameLimiterStopWatch.Start();
				m_timer.Resolution = 0;
                m_timer.Mode = Multimedia.TimerMode.Periodic;
				// The handler is attached only after firstInitialization succeeds, so evaluate
				// never runs first; if initialization throws, the timer never starts and the error
				// goes to Status.
				m_timer.Tick += new EventHandler(m_timer_Tick);
				m_timer.Start();
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error initializing console player", ex);
			}
		}

		public void Dispose()
		{
			stop();
		}
	}
}
