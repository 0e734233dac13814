using System;
using System.Collections.Generic;

namespace LE.Model.EventHandling {
	/// <summary>
	/// Handler that drops every notification. Its Event is never raised here.
	/// </summary>
	public class NullApplicationEventHandler : ApplicationEventHandler {

		public void onInfo(string title, string detail) {
		}

		public void onWarning(string title, string detail) {
		}

		public void onWarning(string title, Exception detail) {
		}

		public void onError(string title, string detail) {
		}

		public void onError(string title, Exception detail) {
		}

		public event ApplicationEventListener Event;
	}

	/// <summary>
	/// This class is a description of an event notified via the ApplicationEventHandler
	/// </summary>
	public class ApplicationEventDesc {
		private EventLevel m_level;
		private string m_title;
		private string[] m_details;
		private DateTime m_dateTime;

		/// <summary>
		/// Constructor of a log event
		/// </summary>
		/// <param name="level">Emmiting level</param>
		/// <param name="title">A title</param>
		/// <param name="details">A message</param>
		public ApplicationEventDesc(EventLevel level, string title, string details) {
			// The timestamp is taken in local time when the description is built, not when it is
			// later logged.
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
			setDetails(details);
		}

		/// <summary>
		/// Constructor of a log event
		/// </summary>
		/// <param name="level">Emmiting level</param>
		/// <param name="title">A title</param>
		public ApplicationEventDesc(EventLevel level, string title) {
			// This constructor leaves Details null. formatDetailString treats null as an empty
			// detail string.
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
		}

		/// <summary>
		/// Constructor of a log event
		/// </summary>
		/// <param name="level">Emmiting level</param>
		/// <param name="title">A title</param>
		/// <param name="details">An exception</param>
		public ApplicationEventDesc(EventLevel level, string title, Exception details) {
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
			setDetails(details);
		}

		/// <summary>
		/// Constructor of a log event
		/// </summary>
		/// <param name="level">Emmiting level</param>
		/// <param name="details">An exception</param>
		public ApplicationEventDesc(EventLevel level, Exception details) {
			// Title stays null here, and ToString prints it as empty text.
			m_dateTime = DateTime.Now;
			m_level = level;
			setDetails(details);
		}

		public DateTime DateTime {
			get { return m_dateTime; }
		}

		public EventLevel Level {
			get { return m_level; }
		}

		public string Title {
			get { return m_title; }
		}

		public string[] Details {
			get { return m_details; }
		}

		public override string ToString() {
			return "" + DateTime + " " + Level + ": " + Title + " - " + formatDetailString();
		}

		/// <summary>
		/// Joins the details with " - " and adds no trailing separator: {"a", "b"} gives "a - b".
		/// </summary>
		private string formatDetailString() {
			string message = "";
			if (Details == null) {
				return message;
			}
			for (int n = 0; n < Details.Length; n++) {
				message += Details[n];
				if (n != Details.Length - 1) {
					message += " - ";
				}
			}
			return message;
		}

		private void setDetails(string details) {
			// A null details string still produces a one-element array holding null.
			m_details = new string[1];
			m_details[0] = details;
		}

		/// <summary>
		/// Collects the outermost message first, then each inner exception's message in turn. A
		/// null exception yields an empty array.
		/// </summary>
		private void setDetails(Exception details) {
			List<string> items = new List<string>();
			while (details != null) {
				items.Add(details.Message);
				details = details.InnerException;
			}
			m_details = items.ToArray();
		}

		/// <summary>
		/// These are the emmiting levels of an log event
		/// </summary>
		public enum EventLevel {
			/// <summary>
			/// Info event: user oriented
			/// </summary>
			Info = 0,
			/// <summary>
			/// Warning: user or developer oriented
			/// </summary>
			Warning = 1,
			/// <summary>
			/// Error: developer oriented
			/// </summary>
			Error = 2
		}
	}

	/// <summary>
	/// Writes each event's ToString form to the console instead of discarding it.
	/// </summary>
	public class NullApplicationEventLog : ApplicationEventLog {

		public void log(ApplicationEventDesc desc) {
			System.Console.Out.WriteLine(desc.ToString());
		}
	}
}
