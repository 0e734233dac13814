/*
 * Editor control contract for one fixture capability, attached to a container and showing values
 * in percent or DMX units.
 */
using LE2.Model.Fixtures.Capabilities;
using System.Windows.Controls;

namespace LE2.View.Fixtures.Editor
{
    public enum EValueUnit
    {
        percent,
        dmx
    }

    public interface CapabilityControl
    {
        void setContainer(CapabilityContainerControl container);

        FixtureCapability Capability { get; }

        EValueUnit ValueUnit
        {
            get; set;
        }
    }
}
