/*
 * Keeps a capability's byte width and byte order in step with a three-entry selector; after each
 * change it recomputes the capability, then passes the new channel count to the container and
 * raises ValueChange.
 */
namespace LE2.View.Fixtures.Editor {
	using System.Windows.Controls;
	using LE2.Model.Fixtures.Capabilities;

	public partial class BytesPerValueControl : UserControl {
		CapabilityContainerControl m_container;
		FixtureCapability m_capability;

		public BytesPerValueControl() {
			InitializeComponent();
		}

		public FixtureCapability Capability { 
			get { return m_capability; } 
			set {
				m_capability = value;
				int index = 0;
				// Index 0 stands for one byte per value; a two-byte capability selects 1 when MSB
				// is set and 2 otherwise.
				if (m_capability.BytesPerValue == 2) {
					if (m_capability.MSB)
						index = 1;
					else
						index = 2;
				}
				mode.SelectionChanged += mode_SelectionChanged;
				// The handler is subscribed first, so this assignment can itself run it and
				// recompute the capability when the index changes.
				mode.SelectedIndex = index;
			} 
		}

		public void setContainer(CapabilityContainerControl container) {
			m_container = container;
		}

		public delegate void ValueChangeHandler();
		public event ValueChangeHandler ValueChange;
		private void mode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			switch (mode.SelectedIndex) {
			case 0:
				m_capability.BytesPerValue = 1;
				break;
			case 1:
				m_capability.BytesPerValue = 2;
				m_capability.MSB = true;
				break;
			case 2:
				m_capability.BytesPerValue = 2;
				m_capability.MSB = false;
				break;
			}
			System.Collections.Generic.List<AttributeInfo> attributes;
			System.Collections.Generic.List<OutputInfo> outputs;
			// The returned lists are not used here; the call runs before NbChannels is read below.
			m_capability.compute(out attributes, out outputs);
			if (m_container != null)
				m_container.onNbChannelsChange(m_capability.NbChannels);
			if (ValueChange != null)
				ValueChange();
		}
	}
}
