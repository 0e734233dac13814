/*
 * Sends each DMX frame for one universe to an sACN server by copying it into a private 513-byte
 * buffer that the server transmits. Failures are recorded in Status instead of being thrown. The
 * displayed name depends on the server's output offset, so a change to that offset raises
 * NameChange.
 */
using LE2.Model.ACN;
using System;

namespace LE.Model.DmxDevice {
	class ACNDmxWriter : IDMXWriter {
		private ACNServer m_server;
		private ushort m_universe;
		/// <summary>
		/// Nothing here writes index 0, so it stays zero. Frame bytes start at index 1, so at most
		/// 512 channels fit.
		/// </summary>
		private byte[] m_buffer = new byte[513];
		private DateTime m_errorTime;

		#region IDMXWriter Implementation
		private SubsystemStatus m_status = new SubsystemStatus();

		public ACNDmxWriter(ushort universe, ACNServer server) {
			m_server = server;
			m_server.OutputUniverseOffsetChange += m_server_OutputUniverseOffsetChange;
			Universe = universe;
		}

		public event Constants.DMXWriterNameChangeHandler NameChange;

		public string Name {
			// The name is one-based and offset by the server: universe 0 with offset 10 gives
			// "U11".
			get { return $"U{Universe + m_server.OutputUniverseOffset + 1}"; }
		}

		public string Group {
			get { return "sACN"; }
		}

		public ushort Universe {
			get { return m_universe; }
			set {
				m_universe = value;
			}
		}

		public void open() {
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
				// A frame longer than 512 bytes throws here. The catch below turns that into a
				// Failed status event, so the caller never sees an exception.
				buffer.CopyTo(m_buffer, 1);
				m_server.sendOutput(m_universe, m_buffer);
				Status.clearError();
			} catch (Exception e) {
				this.setError(new SubsystemStatus.Event(
					SubsystemStatus.EventClass.Failed,
					string.Format("Error writing sACN universe {0}", Universe),
					e));
			}
		}

		protected void setError(SubsystemStatus.Event error) {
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
			Status.clearError();
		}
		#endregion

		private void m_server_OutputUniverseOffsetChange(ACNServer server, int offset) {
			if(NameChange != null) {
				NameChange(this, Name);
			}
		}
	}
}
