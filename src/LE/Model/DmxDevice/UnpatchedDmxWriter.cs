
/*
 * Accepts frames for a universe that has no output device and discards them, so Status never gains
 * an error. Name shows the universe number counted from one.
 */
namespace LE.Model.DmxDevice {
	class UnpatchedDmxWriter : IDMXWriter {
		ushort m_universe;

		public UnpatchedDmxWriter(ushort universe) {
			Universe = universe;
		}
		#region IDMXWriter Implementation
		private SubsystemStatus m_status = new SubsystemStatus();

		public event Constants.DMXWriterNameChangeHandler NameChange;

		public string Name {
			// Universe 0 is shown as "U1".
			get { return $"U{Universe + 1}"; }
		}

		public string Group {
			get { return "Unpatched"; }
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

		public bool AlwaysSend {
			get { return false; }
		}

		/// <summary>
		/// Frames are ignored, so there is nothing that can fail or need a retry.
		/// </summary>
		public void sendFrame(byte[] buffer) {
		}

		public int MaxFramesPerSecond {
			get {
				return 44;
			}
		}

		public int FramesPerSecond
		{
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
	}
}
