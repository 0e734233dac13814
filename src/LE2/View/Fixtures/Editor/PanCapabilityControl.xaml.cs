/*
 * Edits a pan capability's maximum and default as whole numbers from 0 to 1000, writing each
 * change into the capability at once. Both boxes are loaded from the model before their
 * ValueChanged handlers are attached. Both handlers keep the default from exceeding the maximum.
 */
using System.Windows;
using System.Windows.Controls;
using LE2.Model.Fixtures;
using LE2.Model.Fixtures.Capabilities;

namespace LE2.View.Fixtures.Editor
{
    public partial class PanCapabilityControl : System.Windows.Controls.UserControl, CapabilityControl
    {
        private LE2.Model.Fixtures.Capabilities.PanCapability m_capability;

        public PanCapabilityControl(PanCapability capability)
        {
            this.InitializeComponent();

            defaultBox.MinValue = 0;
            defaultBox.MaxValue = 1000;
            defaultBox.DecimalPlaces = 0;

            maxBox.MinValue = 0;
            maxBox.MaxValue = 1000;
            maxBox.DecimalPlaces = 0;

            m_capability = capability;
            modeControl.Capability = capability;
            // Boxes are filled before the handlers are attached, so loading the model does not
            // write back into it.
            maxBox.Value = (decimal)m_capability.Max;
            defaultBox.Value = (decimal)m_capability.Default;
            defaultBox.ValueChanged += defaultBox_ValueChanged;
            maxBox.ValueChanged += maxBox_ValueChanged;
        }

        public EValueUnit ValueUnit
        {
            get;
            set;
        }

        private void maxBox_ValueChanged(NumericEntryControl control)
        {
            // Lowering the maximum pulls the default down with it; for example, max 500 with
            // default 700 sets the default box to 500.
            if (defaultBox.Value > maxBox.Value)
                defaultBox.Value = maxBox.Value;

            m_capability.Max = (double)maxBox.Value;
        }

        private void defaultBox_ValueChanged(NumericEntryControl control)
        {
            // A default typed above the maximum is clamped to the maximum before it is stored.
            if (defaultBox.Value > maxBox.Value)
                defaultBox.Value = maxBox.Value;

            m_capability.Default = (double)defaultBox.Value;
        }

        private CapabilityContainerControl m_container;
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
