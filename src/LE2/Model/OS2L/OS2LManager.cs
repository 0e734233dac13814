/*
 * Runs a TCP server that accepts OS2L clients, splits the text they send into JSON objects, and
 * turns each object into OSC-style input for the console. start spawns a background thread running
 * listen, which accepts connections and hands each one to handleClientAsync. That read loop cuts
 * buffered text at each '}' and passes complete objects to handleMessage, which maps btn, cmd and
 * beat events onto OSCInputManager calls. The m_end flag is shared by the control methods, the
 * listen thread and every client loop, so stop ends all of them. m_nbClients counts open
 * connections for IsActive.
 */
using LE.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OSC.NET;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LE2.Model.OS2L
{
	public class OS2LManager
	{
		IConsole m_console;
		int m_nbClients = 0;

		public bool ProcessBeats { get; set; } = true;
		public OS2LManager(IConsole console)
		{
			m_console = console;
		}

		/// <summary>
		/// True while at least one client handler is running; handleClientAsync changes the count
		/// with Interlocked, so connections handled concurrently keep it consistent.
		/// </summary>
		public bool IsActive { get { return m_nbClients > 0; }}

		public event EventHandler IsStartedChanged;
		/// <summary>
		/// m_end starts true, so a new manager reports not started until start is called.
		/// </summary>
		public bool IsStarted { get { return !m_end; } }

		public int Port
		{
			get { return m_port; }
			set
			{
				// Assigning the same port does nothing; a different port restarts a running
				// listener so the new port takes effect.
				if (m_port != value)
				{
					m_port = value;
					if (IsStarted)
					{
						stop();
						start();
					}
				}
			}
		}
		public void start()
		{
			// Tears down any previous thread and listener first; since stop also raises
			// IsStartedChanged, subscribers see the event twice per start.
			stop();

			try
			{
				// Must be cleared before the thread starts, or listen's accept loop would exit
				// immediately.
				m_end = false;
				m_listenThread = new Thread(listen);
				m_listenThread.IsBackground = true;
				m_listenThread.Start();

				IsStartedChanged?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OS2L_ERROR, "Error starting OS2L", ex);
			}
		}

		public void stop()
		{
			// Set before stopping the listener so that the AcceptTcpClient exception caused by
			// Stop is not reported as a warning, and so client loops end at their next check. Join
			// waits at most 5 seconds.
			m_end = true;

			try
			{
				m_listener?.Stop();
				m_listenThread?.Join(5000);
			}
			catch (Exception) { }

			m_listenThread = null;

			Status.clear();

			IsStartedChanged?.Invoke(this, EventArgs.Empty);
		}
		private void listen()
		{
			try
			{
				// Created on the listen thread and bound to all interfaces; if binding fails,
				// Status.Error is set and the thread ends while IsStarted still reports true.
				m_listener = new TcpListener(IPAddress.Any, m_port);
				m_listener.ExclusiveAddressUse = false;
				m_listener.Start();
				Status.clear();
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OS2L_ERROR, "Error starting OS2L", ex);
				return;
			}

			while (!m_end)
			{
				try
				{
					var client = m_listener.AcceptTcpClient();
					// Not awaited, so the accept loop returns to AcceptTcpClient at once; each
					// client's errors are caught inside its own handler.
					handleClientAsync(client);
					Status.clearWarning();
				}
				catch (ThreadAbortException) { }
				catch (Exception ex)
				{
					if (!m_end) Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.OS2L_ERROR, "Error accepting incoming connection", ex);
				}
			}

			try
			{
				m_listener.Stop();
			}
			catch { }
		}

		public SubsystemStatus Status { get; } = new SubsystemStatus();

		private async void handleClientAsync(TcpClient client)
		{
			Interlocked.Increment(ref m_nbClients);

			var lastMessageReceivedTimer = System.Diagnostics.Stopwatch.StartNew();
			try
			{
				m_console.OSCInputManager.logMessage(String.Format("OS2L client connected, address: {0}", client.Client.RemoteEndPoint));

				client.NoDelay = true;
				using (var stream = client.GetStream())
				{
					using (var reader = new StreamReader(stream))
					{
						char[] buffer = new char[16384];

						JsonSerializer serializer = new JsonSerializer();

						// Holds received text not yet closed by '}', carried over between reads so
						// a message split across reads is rejoined.
						string curJsonString = "";

						while (!m_end)
						{
							// Polls DataAvailable rather than blocking on a read, so the loop can
							// notice m_end and the idle timeout; with nothing pending it sleeps 50
							// ms.
							if (stream.DataAvailable)
							{
								int read = await reader.ReadAsync(buffer, 0, buffer.Length);
								if (read > 0)
								{
									lastMessageReceivedTimer.Restart();

									curJsonString += new string(buffer.Take(read).ToArray());

									int index;
									// Each piece runs up to and including the first '}', e.g.
									// pending text {"evt":"beat"}{"evt" yields one piece and keeps
									// {"evt" for the next read.
									while ((index = curJsonString.IndexOf('}')) != -1)
									{
										string jsonStr = curJsonString.Substring(0, index + 1);
										curJsonString = index != curJsonString.Length - 1 ? curJsonString.Substring(index + 1) : String.Empty;

										if (jsonStr.Length > 0)
										{
											// A piece whose first character isn't '{', such as one
											// preceded by a newline, is dropped without a log
											// entry.
											if (jsonStr[0] == '{')
											{
												handleMessage(jsonStr);
											}
										}
									}

									// Leftover text longer than the 16384-character buffer with no
									// closing '}' is logged and discarded.
									if (curJsonString.Length > buffer.Length)
									{
										m_console.OSCInputManager.logMessage(String.Format("IGNORED OS2L data, {0} characters without end of message", curJsonString.Length));
										curJsonString = String.Empty;
									}
								}
							}
							else
							{
								// The timer restarts on every successful read, so the timeout
								// measures silence since the last data.
								await Task.Delay(50);

								// no disconnect message sent over TCP? We'll assume we're disconnected, if we timeout.
								if (lastMessageReceivedTimer.Elapsed.TotalSeconds > 30)
								{
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_console.OSCInputManager.logMessage("ERROR OS2L client error: " + ex.Message);
			}
			finally
			{
				// Runs on errors and timeouts too, so IsActive drops back once the client is gone.
				Interlocked.Decrement(ref m_nbClients);

				try
				{
					client.Close();
				}
				catch { }
			}
		}

		/// <summary>
		/// Parses one JSON object and dispatches on evt case-insensitively; parse or
		/// type-conversion failures are logged rather than thrown to the client loop.
		/// </summary>
		void handleMessage(string messageStr)
		{
			try
			{
				JObject message = JObject.Parse(messageStr);

				string evt = message["evt"]?.Value<string>();

				if (String.Equals("btn", evt, StringComparison.OrdinalIgnoreCase))
				{
					string name = message["name"]?.Value<string>();
					string page = message["page"]?.Value<string>();
					string state = message["state"]?.Value<string>();

					if (name != null)
					{
						// A state without a page becomes a value on the name's address: 100 for
						// exactly "on", 0 for any other state such as "off".
						if (state != null && page == null)
						{
							m_console.OSCInputManager.logMessage("OS2L btn message, name '" + name + "', state " + state + ", no page");

							OSCMessage msg = new OSCMessage("");
							msg.set(name, state == "on" ? 100 : 0);

							m_console.OSCInputManager.processMessage(msg);
						}
						else if (page != null)
						{
							float pageValue;
							// Uses the current culture's number format; e.g. page "3" sends 3.0 to
							// the name's address, while a non-numeric page is sent as a string
							// argument below.
							if (float.TryParse(page, out pageValue))
							{
								m_console.OSCInputManager.logMessage("OS2L btn message, name '" + name + "', page '" + page + "' is a number");

								OSCMessage msg = new OSCMessage("");
								msg.set(name, pageValue);

								m_console.OSCInputManager.processMessage(msg);
							}
							else
							{
								m_console.OSCInputManager.logMessage("OS2L btn message, name '" + name + "', page '" + page + "' is a string");

								OSCMessage msg = new OSCMessage("");
								msg.Address = name;
								msg.Append(page);

								m_console.OSCInputManager.processMessage(msg);
							}
						}
						else
						{
							m_console.OSCInputManager.logMessage("IGNORED OS2L btn message (no state or page): " + messageStr);
						}
					}
				}
				else if (String.Equals("cmd", evt, StringComparison.OrdinalIgnoreCase))
				{
					// Both id and param are required; if either is missing the message is dropped
					// silently.
					int? id = message["id"]?.Value<int>();
					double? param = message["param"]?.Value<double>();

					if (id != null && param != null)
					{
						m_console.OSCInputManager.setValue(id.Value, param.Value);

						m_console.OSCInputManager.logMessage(String.Format("OS2L cmd message. Set OSC channel id {0} to {1}", id.Value, param.Value));
					}
				}
				else if (String.Equals("beat", evt, StringComparison.OrdinalIgnoreCase))
				{
					if (ProcessBeats)
					{
						bool? change = message["change"]?.Value<bool>();
						float? pos = message["pos"]?.Value<float>();
						double? bpm = message["bpm"]?.Value<double>();

						OSCMessage msg = new OSCMessage("");
						// A beat without pos is sent as 1.0.
						msg.set("/os2l/beat", pos.GetValueOrDefault(1.0f));
						m_console.OSCInputManager.processMessage(msg);

						if (bpm != null)
						{
							// The BPM is forwarded only when it differs from the last forwarded
							// value; m_lastBPM starts at 0 and is shared by all clients, so an
							// initial bpm of 0 is never sent.
							if (m_lastBPM != bpm.Value)
							{
								msg = new OSCMessage("");
								msg.set("/os2l/bpm", (float)bpm.Value);
								m_console.OSCInputManager.processMessage(msg);
								
								m_lastBPM = bpm.Value;
							}
						}
					}
				}
				else
				{
					m_console.OSCInputManager.logMessage("IGNORED OS2L message, evt " + evt + ", message " + messageStr);
				}
			}
			catch (Exception ex)
			{
				m_console.OSCInputManager.logMessage("ERROR handling OS2L message: '" + messageStr + "', error: " + ex.Message);
			}
		}

		TcpListener m_listener;
		bool m_end = true;
		int m_port = 9666;
		Thread m_listenThread;
		double m_lastBPM;
	}
}
