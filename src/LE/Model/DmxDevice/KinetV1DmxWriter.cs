/*
 * Sends DMX frames for one universe to a KiNET v1 server. Each datagram is a server-supplied
 * header followed by a 512-byte payload. Setting Universe regenerates the header and the empty
 * datagram, and sendFrame only overwrites the payload before handing the datagram to the server. A
 * failed send is stored in Status as a Failed event, and the next good send clears it.
 */
using LE2.Model.KiNet;
using System;
using System.Linq;

namespace LE.Model.DmxDevice {
	class KinetV1DmxWriter : IDMXWriter {
		private byte[] m_header;
		private byte[] m_datagram;
		private KiNetV1Server m_server;
		private ushort m_universe;

		#region IDMXWriter Implementation
		private SubsystemStatus m_status = new SubsystemStatus();

		public KinetV1DmxWriter(ushort universe, KiNetV1Server server) {
			m_server = server;
			// The Universe setter calls the server for a header, so m_server has to be assigned
			// first.
			Universe = universe;
		}

		public event Constants.DMXWriterNameChangeHandler NameChange;

		public string Name {
			// Example: universe 2 with a display offset of 1 is named "U3".
			get { return $"U{Universe + m_server.FirstUniverseDisplayOffset}"; }
		}

		public string Group {
			get { return "KiNET v1"; }
		}

		public ushort Universe {
			get { return m_universe; }
			set {
				m_universe = value;
				generateDatagramTemplate();
			}
		}

		public void open() {
		}

		public bool CanSendFrame {
			get { return true; }
		}

		public bool AlwaysSend {
			get { return false; }
		}

		public void sendFrame(byte[] buffer) {
			try {
				fillDatagram(buffer);
				// Frames over 512 bytes throw while being copied and are recorded below. Shorter
				// frames overwrite only their own length, so the rest of the payload keeps earlier
				// bytes.
				m_server.sendOutput(m_universe, m_datagram);
				Status.clearError();
			} catch (Exception e) {
				this.setError(new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Failed,
					string.Format("Error writing KiNet V1 universe {0}", Universe),
					e));
			}
		}

		protected void setError(SubsystemStatus.Event error) {
			this.Status.Error = error;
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
			Status.clearError();
		}
		#endregion

		#region from KinetDmxWriter
		/// <summary>
		/// Copies the buffer into the datagram payload
		/// </summary>
		/// <param name="buffer"></param>
		private void fillDatagram(byte[] buffer) {
			buffer.CopyTo(m_datagram, m_header.Length);
		}

		private void generateDatagramTemplate() {
			generateHeader();

			// The payload is sized for a full 512-channel universe.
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
