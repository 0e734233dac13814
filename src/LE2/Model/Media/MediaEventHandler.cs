/*
 * Runs one background thread that waits on the DirectShow event handles of all registered players
 * and passes each queued event to that player's error or normal handler. The wait array holds two
 * system slots, a reset event and an end event, followed by one wrapped handle per player in list
 * order. The thread holds the lock on this while it waits. addPlayer and removePlayer therefore
 * first signal the reset event, which frees the thread so they can take the lock, rebuild the
 * array and clear the signal. The thread then sleeps briefly before waiting on the new array. stop
 * signals the end event and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using System.Threading;

namespace LE2.Model.Media
{
	public class MediaEventHandler
	{
		/// <summary>
		/// 62 players plus the two system slots equals the 64-handle limit of WaitHandle.WaitAny.
		/// </summary>
		public const int MAX_PLAYERS = 62;
		private const int END_EVENT_INDEX = 1;
		private const int RESET_EVENT_INDEX = 0;
		private const int NB_SYSTEM_EVENTS = 2;
		
		public MediaEventHandler()
		{
			updateWaitHandles();
		}

		public void addPlayer(DXEventHandler player, IMediaEvent mediaEvent, IntPtr hEvent)
		{
			lock (m_resetEvent)
			{
				m_resetEvent.Set();
				lock (this)
				{
					EventConsumer consumer = new EventConsumer();
					consumer.player = player;
					consumer.mediaEvent = mediaEvent;
					consumer.hEvent = hEvent;
					consumer.eventObj = new ManualResetEvent(false);
					// The wrapper takes the native handle without owning it, so disposing the
					// wrapper does not close the player's DirectShow event handle.
					consumer.eventObj.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(hEvent, false);
					m_consumers.Add(consumer);
					updateWaitHandles();

					if (m_thread == null)
					{
						startThread();
					}
				}
				m_resetEvent.Reset();
			}
		}

		public void removePlayer(DXEventHandler player)
		{
			lock (m_resetEvent)
			{
				m_resetEvent.Set();
				lock (this)
				{
					// Removes only the first consumer registered for this player; the thread keeps
					// running even when no players remain.
					var consumer = m_consumers.FirstOrDefault(x => (x.player == player));
					if (consumer != null)
					{
						m_consumers.Remove(consumer);
					}
					updateWaitHandles();
				}
				m_resetEvent.Reset();
			}
		}

		public void stop()
		{
			stopThread();
		}

		private void startThread()
		{
			m_endEvent.Reset();
			m_resetEvent.Reset();
			m_thread = new Thread(EventWait);
			m_thread.IsBackground = true;
			m_thread.Name = "MediaEventHandler";
			m_thread.Start();
		}

		private void stopThread()
		{
			if (m_thread != null)
			{
				m_endEvent.Set();
				// Waits at most five seconds; the reference is cleared either way, so the next
				// addPlayer starts a fresh thread.
				m_thread.Join(5000);
				m_thread = null;
			}
		}

		private void updateWaitHandles()
		{
			m_waitHandles = new WaitHandle[m_consumers.Count + NB_SYSTEM_EVENTS];
			m_waitHandles[RESET_EVENT_INDEX] = m_resetEvent;
			m_waitHandles[END_EVENT_INDEX] = m_endEvent;
			int index = NB_SYSTEM_EVENTS;
			foreach (var consumer in m_consumers)
			{
				m_waitHandles[index] = consumer.eventObj;
				index++;
			}
		}

		private void EventWait()
		{
			while (true)
			{
				int ix;
				lock (this)
				{
					ix = WaitHandle.WaitAny(m_waitHandles, -1, true);
					if (ix == END_EVENT_INDEX)
						break;
					if (ix != RESET_EVENT_INDEX)
					{
						// The system events take slots 0 and 1, so slot 2 maps to m_consumers[0].
						var consumer = m_consumers[ix-NB_SYSTEM_EVENTS];
						var player = consumer.player;
						var mediaEvent = consumer.mediaEvent;
						IntPtr p1, p2;
						EventCode code;

						// Get the event from the queue.
						int hr = mediaEvent.GetEvent(out code, out p1, out p2, 0);
						// GetEvent with a zero timeout returns a failure code once the queue is
						// empty, ending the drain; each event's parameters are freed before the
						// next is fetched.
						while (hr >= 0)
						{
							if (code == EventCode.ErrorStPlaying || code == EventCode.StErrStPlaying || code == EventCode.StErrStopped || code == EventCode.PleaseReOpen || code == EventCode.ErrorAbort || code == EventCode.ErrorAbortEx || (EventCode)0x32b == code)
							{
								player.handleDXErrorEvent(code);
							}
							else
							{
								player.handleDXEvent(code);
							}
							// Free memory associated with callback, since we're not using it
							hr = mediaEvent.FreeEventParams(code, p1, p2);
							hr = mediaEvent.GetEvent(out code, out p1, out p2, 0);
						}
					}
				}
				if (ix == RESET_EVENT_INDEX)
				{
					// The sleep happens outside the lock, so the add or remove caller can take the
					// lock and reset the event before the next wait; without it the
					// still-signalled reset event would fire again at once.
					Thread.Sleep(50);
				}
			}
		}

		private class EventConsumer
		{
			public IMediaEvent mediaEvent;
			public DXEventHandler player;
			public IntPtr hEvent;
			public ManualResetEvent eventObj;
		}

		private WaitHandle[] m_waitHandles;
		private ManualResetEvent m_resetEvent = new ManualResetEvent(false);
		private ManualResetEvent m_endEvent = new ManualResetEvent(false);
		private List<EventConsumer> m_consumers = new List<EventConsumer>();
		private Thread m_thread;
	}
}
