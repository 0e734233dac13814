/*
 * Edits a TiltCapability through two numeric boxes, one for Max and one for Default, each limited
 * to whole numbers from 0 to 1000, plus a mode control bound to the same capability. Every box
 * change is written straight to the capability, after Default has been held at or below Max.
 */
using System.Windows.Controls;

using LE2.Controller.Command;
using LE2.Model.Fixtures.Capabilities;

namespace LE2.View.Fixtures.Editor
{
    /// <summary>
    /// Interaction logic for TiltCapabilityControl.xaml
    /// </summary>
    public partial class TiltCapabilityControl: UserControl, CapabilityControl
    {
        private TiltCapability m_capability;
        private CapabilityContainerControl m_container;

        public TiltCapabilityControl(TiltCapability capability)
        {
            InitializeComponent();

            // set the valuesm ranges before setting the values of the boxes because this will fire the value changed event
            defaultBox.MinValue = 0;
            defaultBox.MaxValue = 1000;
            defaultBox.DecimalPlaces = 0;
            maxBox.MinValue = 0;
            maxBox.MaxValue = 1000;
            maxBox.DecimalPlaces = 0;


            m_capability = capability;

            // set the values displayed on the boxes
            this.modeControl.Capability = capability;

            // Both values are shown before the handlers are attached below, so loading them
            // doesn't write back to the capability.
            maxBox.Value = (decimal) m_capability.Max;
            defaultBox.Value = (decimal) m_capability.Default;

            defaultBox.ValueChanged += defaultBox_ValueChanged;
            maxBox.ValueChanged += maxBox_ValueChanged;

        }

        public EValueUnit ValueUnit { get; set; }

        /// <summary>
        /// Lowering Max below Default drags Default down with it. For example, changing Max from
        /// 500 to 300 while Default is 400 sets Default to 300, and then Max is stored.
        /// </summary>
        private void maxBox_ValueChanged(NumericEntryControl control)
        {
            if (defaultBox.Value > maxBox.Value)
            {
                defaultBox.Value = maxBox.Value;
            }

            m_capability.Max = (double) maxBox.Value;
        }

        /// <summary>
        /// A Default entered above Max is clamped back to Max before it is stored.
        /// </summary>
        private void defaultBox_ValueChanged(NumericEntryControl control)
        {
            if (defaultBox.Value > maxBox.Value)
            {
                defaultBox.Value = maxBox.Value;
            }

            m_capability.Default = (double) defaultBox.Value;
        }

        /// <summary>
        /// The container is kept here and also handed to the mode control, which needs it as well.
        /// </summary>
        public void setContainer(CapabilityContainerControl container)
        {
            m_container = container;
            modeControl.setContainer(container);
        }

        public LE2.Model.Fixtures.Capabilities.FixtureCapability Capability
        {
            get
            {
                return m_capability;
            }
        }
    }
}
