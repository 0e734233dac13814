/*
 * Edits a general fixture capability's safe minimum and maximum and its list of named output
 * ranges (presets). The constructor links the capability to the mode control and the ranges
 * button. Changes from the mode control, the range editor dialog or the ValueUnit setter all end
 * in configureValueUnit, which refreshes the min and max boxes from SafeMin and SafeMax in the
 * current unit. Edits typed into those boxes are written back to the capability as percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using LE2.Model.Fixtures;
using LE2.Model.Fixtures.Capabilities;
using System.ComponentModel;

using WPF.JoshSmith.ServiceProviders.UI;
using System.Windows.Forms;
using ColorDialog = System.Windows.Forms.ColorDialog;
using static LE.Model.Fixtures.Attribute;

namespace LE2.View.Fixtures.Editor
{
    public partial class GeneralCapabilityControl : System.Windows.Controls.UserControl, CapabilityControl
    {
        private LE2.Model.Fixtures.Capabilities.GeneralCapability m_capability;
        /// <summary>
        /// Held apart from the capability so the presets can be restored after the capability's
        /// Ranges has been cleared for a multi-byte value.
        /// </summary>
        private List<OutputRange> m_outputRanges = new List<OutputRange>();
        private EValueUnit m_valueUnit = EValueUnit.dmx;

        public GeneralCapabilityControl(GeneralCapability capability)
        {
            this.InitializeComponent();

            m_capability = capability;
            modeControl.Capability = capability;
            modeControl.ValueChange += ModeControl_ValueChange;

            editRangesBtn.Click += EditRangesBtn_Click;
            if(capability.Ranges != null)
            {
                // Shares the capability's own list rather than copying it.
                m_outputRanges = capability.Ranges;
            }
            configureValueUnit();
        }

        private void EditRangesBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The dialog gets copies of each range, so cancelling it leaves the current presets
            // unchanged.
            RangeEditorWindow window = new RangeEditorWindow(ValueUnit, m_outputRanges.Select(r => new OutputRange() { Name = r.Name, ShortName = r.ShortName, Color = r.Color, Min = r.Min, Max = r.Max, }).ToList());
            window.Title = "Presets for " + m_capability.Name;
            if (!window.ShowDialog().Value)
            {
                return;
            }

            // Both the local list and the capability take the dialog's result.
            m_outputRanges = m_capability.Ranges = window.Ranges;
            configureValueUnit();
        }

        private void ModeControl_ValueChange()
        {
            // Presets only apply to one-byte values, so wider values clear the capability's ranges
            // while the local list keeps them for a later switch back to one byte.
            if (m_capability.BytesPerValue != 1)
            {
                m_capability.Ranges = null;
            }
            else
            {
                m_capability.Ranges = m_outputRanges;
            }
            configureValueUnit();
        }

        public EValueUnit ValueUnit
        {
            get
            {
                return m_valueUnit;
            }
            set
            {
                m_valueUnit = value;
                configureValueUnit();
            }
        }

        private void configureValueUnit()
        {
            // Handlers are detached while the boxes are reloaded, so the programmatic update is
            // not written back into SafeMin and SafeMax.
            minBox.ValueChanged -= minBox_ValueChanged;
            maxBox.ValueChanged -= maxBox_ValueChanged;

            CapabilityControlHelpers.configureValueUnit(minBox, minUnitBox, m_capability.SafeMin, ValueUnit, m_capability.BytesPerValue);
            CapabilityControlHelpers.configureValueUnit(maxBox, maxUnitBox, m_capability.SafeMax, ValueUnit, m_capability.BytesPerValue);

            minBox.ValueChanged += minBox_ValueChanged;
            maxBox.ValueChanged += maxBox_ValueChanged;

            // While presets exist, the min and max cannot be edited by hand.
            minBox.IsEnabled = maxBox.IsEnabled = !HasRanges;

            // Dimmer and iris never get presets; other types show the button only for one-byte
            // values.
            bool isPresetable = m_capability.Type != EAttributeType.dimmer && m_capability.Type != EAttributeType.iris;
            editRangesBtn.Visibility = (m_capability.BytesPerValue == 1 && isPresetable) ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool HasRanges
        {
            get
            {
                // False for a null or empty list, and for any capability wider than one byte.
                return m_capability.Ranges != null && m_capability.Ranges.Count > 0 && m_capability.BytesPerValue == 1;
            }
        }

        private void minBox_ValueChanged(NumericEntryControl control)
        {
            // Converts the shown value, read in the current unit and byte width, back to the
            // percentage stored on the capability.
            m_capability.SafeMin = CapabilityControlHelpers.valueToPercent(minBox.Value, ValueUnit, m_capability.BytesPerValue);
        }

        private void maxBox_ValueChanged(NumericEntryControl control)
        {
            m_capability.SafeMax = CapabilityControlHelpers.valueToPercent(maxBox.Value, ValueUnit, m_capability.BytesPerValue);
        }

        private CapabilityContainerControl m_container;
        /// <summary>
        /// The container is also handed on to the mode control.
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
