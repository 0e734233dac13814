/*
 * Sends DMX frames for one universe through an Art-Net server, writing each frame into a datagram
 * whose header comes from the server. When the server reports a send failure for one node, the
 * writer records the error and starts a background thread that resends the failed datagram to that
 * node. New frames are dropped until that thread ends. stop() ends the retry loop through the
 * shared m_needToTestSend flag and waits for the thread.
 */
using LE2.Model.Artnet;
using System;
using System.Diagnostics;
using System.Threading;

namespace LE.Model.DmxDevice {
	class ArtnetDmxWriter : IDMXWriter {
		private byte[] m_header;
		private byte[] m_datagram;
		private ArtnetServer m_server;
		private ushort m_universe;
		private DateTime m_errorTime;
		private byte[] m_testSendBuffer;
		private ArtnetServer.ArtnetServerNode m_testSendNode;
		/// <summary>
		/// This flag is shared with the retry thread. testSend sets it, and stop() or a successful
		/// retry clears it; the loop exits once it is false.
		/// </summary>
		private bool m_needToTestSend = false;

		#region IDMXWriter Implementation
		private SubsystemStatus m_status = new SubsystemStatus();

		private Thread m_testSendThread;
		private const int AUTOREOPEN_TIME = 3_000;

		public ArtnetDmxWriter(ushort universe, ArtnetServer server) {
			m_server = server;
			// m_server must be assigned before Universe, because the Universe setter asks the
			// server for the datagram header.
			Universe = universe;
			server.OutputSubnetChanged += Server_OutputSubnetChanged;
		}

		private void Server_OutputSubnetChanged(object sender, int e) {
			NameChange?.Invoke(this, Name);
		}

		public event Constants.DMXWriterNameChangeHandler NameChange;

		public string Name {
			// Example: universe 3 on output subnet 2 gives "U35".
			get { return $"U{Universe + m_server.OutputSubnet * 16}"; }
		}

		public string Group {
			get { return "ArtNET"; }
		}

		public ushort Universe {
			get { return m_universe; }
			set {
				m_universe = value;
				// Rebuilds the header and the datagram for the new universe, discarding any frame
				// data held in the old datagram.
				generateDatagramTemplate();
			}
		}

		public void open() {
			try {
				internalStop();
				Status.clearError();
			} catch(Exception e) {
				this.setError(new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Failed,
					"Error opening ArtNet socket",
					e));
			}
		}

		public bool CanSendFrame {
			get { return true; }
		}

		public bool AlwaysSend
		{
			get => m_server.AlwaysSend;
		}

		public void sendFrame(byte[] buffer) {
			try {
				// While a retry thread is alive, frames are skipped rather than queued.
				if (m_testSendThread != null) {
					return;
				}

				fillDatagram(buffer);
				m_server.sendOutput((int)Universe, m_datagram);
				Status.clearError();
			} catch(ArtnetServer.ArtnetNodeSendException e) {
				// The failing node is kept so the retry thread sends only to that node.
				m_testSendNode = e.node;
				this.setError(new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Failed,
					string.Format("Send error writing ArtNET universe {0}", Universe),
					e));
				// m_datagram still holds the frame that just failed; testSend copies it.
				testSend(m_datagram);
			} catch (Exception e) {
				this.setError(new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Failed,
					string.Format("Error writing ArtNET universe {0}", Universe),
					e));
			}
		}

		public void testSend(byte[] buffer) {
			m_needToTestSend = true;
			// A second call while the thread runs only sets the flag again; the buffer from the
			// first call is kept.
			if (m_testSendThread == null) {
				// The copy keeps the retried bytes fixed even if m_datagram is rebuilt or refilled
				// later.
				m_testSendBuffer = new byte[buffer.Length];
				buffer.CopyTo(m_testSendBuffer, 0);
				m_testSendThread = new Thread(() => { testSendThread(); }) { IsBackground = true };
				m_testSendThread.Start();
			}
		}

		private void testSendThread() {
			try {
				var start = Stopwatch.StartNew();
				bool success;
				// Each pass sleeps 3 s before trying, and the 15 s limit is checked before each
				// sleep. That allows at most five attempts, at about 3, 6, 9, 12 and 15 s.
				while (m_needToTestSend && start.Elapsed.TotalSeconds < 15) {
					Thread.Sleep(AUTOREOPEN_TIME);
					try {
						success = true;
						//In the case the node is disabled in the settings after the frame was prepared but before sending...
						if (m_server.isValidNode(m_testSendNode)) {
							success = m_server.sendOutput(m_testSendNode, m_testSendBuffer);
						}
						// A node that is no longer valid gets no send and counts as success, which
						// ends the retries.
						if (success) {
							Status.clearError();
							m_needToTestSend = false;
						}
					} catch (Exception e) {
						this.setError(new SubsystemStatus.Event(
							SubsystemStatus.EventClass.Failed,
							string.Format("Error writing ArtNET universe {0} in test", Universe),
							e));
					}
				}
			}
			catch (ThreadAbortException) {
			}
			// Clearing the reference lets sendFrame send again and lets a later failure start a
			// new thread.
			m_testSendThread = null;
		}

		protected void setError(SubsystemStatus.Event error) {
			internalStop();
			this.Status.Error = error;
			m_errorTime = DateTime.Now;
		}

		public int MaxFramesPerSecond {
			get {
				return 44;
			}
		}

		public int FramesPerSecond {
			get => 44;
			set { }
		}

		public SubsystemStatus Status {
			get { return m_status; }
		}

		public void stop() {
			m_needToTestSend = false;
			// The thread only sees the cleared flag after its current 3 s sleep, so the join may
			// wait that long. After 5 s the reference is dropped whether or not the thread has
			// ended.
			if(m_testSendThread != null) {
				// Thread.Abort throws on .NET 5+: m_needToTestSend ends the loop
				m_testSendThread.Join(5000);
				m_testSendThread = null;
			}
			
			Status.clearError();
			internalStop();
		}

		private void internalStop() {


		}
		#endregion


		#region from KinetDmxWriter
		/// <summary>
		/// Copies the buffer into the datagram payload
		/// </summary>
		/// <param name="buffer"></param>
		private void fillDatagram(byte[] buffer) {
			// Frame bytes go right after the header. A frame longer than 512 bytes throws, and
			// sendFrame records that as a Failed status.
			buffer.CopyTo(m_datagram, m_header.Length);
		}

		private void generateDatagramTemplate() {
			generateHeader();

			m_datagram = new byte[m_header.Length + 512];
			m_header.CopyTo(m_datagram, 0);
		}

		/// <summary>
		/// Generates the datagram header
		/// </summary>
		private void generateHeader() {
			m_header = m_server.generateOutputHeader();
		}
		#endregion //from KinetDmxWriter
	}
}
