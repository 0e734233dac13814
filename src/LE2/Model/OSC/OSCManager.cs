/*
 * Base class that tracks OSC traffic for the message log and for activity reporting. Ignored
 * messages are kept per address in m_ignoredMessages together with their first-seen order and an
 * observed value range. Recognized messages count toward IsActive until resetActiveState is
 * called. All log text passes through logMessage(string), which adds a timestamp and raises
 * MessageLog; the other log methods return early when no handler is attached.
 */
using LE.Model;
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Linq;


namespace LE2.Model.OSC
{
	public class OSCManager
	{
		/// <summary>
		/// Latest ignored message for one address, with a range that starts at 0..1 and is only
		/// ever widened, to whole numbers.
		/// </summary>
		public class IgnoredMessage
		{
			public int receivedOrder;
			public OSCMessage msg;
			public string formattedMsg;
			public float min = 0;
			public float max = 1;
		}

		public SubsystemStatus Status { get { return m_status; } }

		public int NbIgnoredMessages { get { return m_ignoredMessages.Count; }}

		public List<IgnoredMessage> getIgnoredMessages()
		{
			// Returns a sorted copy, so callers get addresses in the order first seen and cannot
			// change the stored dictionary.
			return new List<IgnoredMessage>(m_ignoredMessages.Values.OrderBy(m => m.receivedOrder));
		}

		public void clearIgnoredMessages()
		{
			m_ignoredMessages = new Dictionary<string, IgnoredMessage>();
		}

		public delegate void MessageLogHandler(string message);

		public event MessageLogHandler MessageLog;
		protected Dictionary<string, IgnoredMessage> m_ignoredMessages = new Dictionary<string, IgnoredMessage>();

		public void startLoggingMessages()
		{
			m_ignoredMessages.Clear();
		}

		public virtual bool IsActive
		{
			// True once any recognized message has been logged since the last resetActiveState.
			get { return m_nbMessagesSinceLastCheck > 0; }
		}

		public void resetActiveState()
		{
			m_nbMessagesSinceLastCheck = 0;
			Status.clearWarning();
		}

		int m_nbMessagesSinceLastCheck = 0;
		SubsystemStatus m_status = new SubsystemStatus();

		public void logMessageWithError(OSCMessage msg, string error)
		{
			if (MessageLog == null)
				return;

			logMessage(String.Format("ERROR {0}. {1}", formatMessageString(msg), error));
		}

		protected string formatMessageString(OSCMessage msg)
		{

			// Shows at most three numbers followed by a count, e.g. five numbers give "addr a b
			// c...+2 numbers"; invariant culture keeps '.' as the decimal separator.
			if (msg.NbValidNumbers == 0)
			{
				return msg.Address + " (no numbers)";
			}
			else if (msg.NbValidNumbers == 1)
			{
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", msg.Address, msg.numbers[0]);
			}
			else if (msg.NbValidNumbers == 2)
			{
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2}", msg.Address, msg.numbers[0], msg.numbers[1]);
			}
			else if (msg.NbValidNumbers == 3)
			{
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3}", msg.Address, msg.numbers[0], msg.numbers[1], msg.numbers[2]);
			}
			else
			{
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3}...+{4} numbers", msg.Address, msg.numbers[0], msg.numbers[1], msg.numbers[2], msg.NbValidNumbers - 3);
			}
		}

		public void logIgnoredMessage(OSCMessage msg)
		{
			// Nothing is recorded as ignored while no log handler is attached.
			if (MessageLog == null)
				return;

			var ignoredMessages = m_ignoredMessages;

			IgnoredMessage ignoredMsg;
			if (ignoredMessages.ContainsKey(msg.Address))
			{
				ignoredMsg = ignoredMessages[msg.Address];
			}
			else
			{
				ignoredMsg = new IgnoredMessage();
				// The count before insertion, so the first address gets 0 and the next 1; a known
				// address keeps its original order.
				ignoredMsg.receivedOrder = m_ignoredMessages.Count;
			}
			ignoredMsg.formattedMsg = formatMessageString(msg);
			ignoredMsg.msg = msg;

			// Example: the range 0..1 and a message with minNumber -0.5 and maxNumber 2.3 give min
			// -1 and max 3.
			if (msg.minNumber < ignoredMsg.min)
			{
				ignoredMsg.min = (float)Math.Floor(msg.minNumber);
			}
			if (msg.maxNumber > ignoredMsg.max)
			{
				ignoredMsg.max = (float)Math.Ceiling(msg.maxNumber);
			}

			ignoredMessages[msg.Address] = ignoredMsg;

			logMessage(String.Format("IGNORED {0}", formatMessageString(msg)));
		}

		public void logMappedMessage(OSCMessage msg, int offset)
		{
			if (!onLogRecognizedMessage(msg))
				return;

			logMessage("MAPPED /" + offset.ToString() + " <- " + formatMessageString(msg));
		}

		public void logMessage(OSCMessage msg)
		{
			if (!onLogRecognizedMessage(msg))
				return;

			logMessage(formatMessageString(msg));
		}

		public void logMessage(string msg)
		{
			MessageLog?.Invoke(DateTime.Now.ToString("hh:mm:ss.fff tt") + "    " + msg);
		}

		private bool onLogRecognizedMessage(OSCMessage msg)
		{
			// Counted even when no handler is attached, so activity tracking works without the
			// log.
			m_nbMessagesSinceLastCheck++;

			return (MessageLog != null);
		}
	}
}
