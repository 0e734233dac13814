/*
 * Shows which colour channels a colour capability uses, in their order. For colour-mixing
 * capabilities it also lets the user toggle a virtual dimmer flag. The constructor picks the info
 * text by testing the capability's runtime type against each known channel layout in turn; a type
 * matching none leaves infoBox.Content unchanged. The virtual dimmer checkbox is shown and wired
 * only when the capability is a ColorMixingCapability. Its click handler writes the checked state
 * back to the model, so there is no separate save step.
 */
using System.Windows;
using System.Windows.Controls;
using LE2.Model.Fixtures;
using LE2.Model.Fixtures.Capabilities;

namespace LE2.View.Fixtures.Editor
{
    public partial class RGBCapabilityControl : System.Windows.Controls.UserControl, CapabilityControl
    {
        private LE2.Model.Fixtures.Capabilities.FixtureCapability m_capability;

        public RGBCapabilityControl(FixtureCapability capability)
        {
            this.InitializeComponent();
            
            m_capability = capability;

            // The first matching type test wins, so a type deriving from more than one of these
            // classes gets the text of the earliest branch it matches.
            if (capability is RGBWCapability)
            {
                infoBox.Content = "Red, green, blue and white channels.";
            }
            else if (capability is RBGWCapability)
            {
                infoBox.Content = "Red, blue, green and white channels.";
            }
            else if (capability is GRBWCapability)
            {
                infoBox.Content = "Green, red, blue and white channels.";
            }
            else if (capability is WRGBCapability)
            {
                infoBox.Content = "White, red, green and blue channels.";
            }
            else if (capability is RGWBCapability)
            {
                infoBox.Content = "Red, green, white and blue channels.";
            }
            else if (capability is RGBACapability)
            {
                infoBox.Content = "Red, green, blue and amber channels.";
            }
            else if (capability is RGBAWCapability)
            {
                infoBox.Content = "Red, green, blue, amber and white channels.";
            }
            else if (capability is RGBWACapability)
            {
                infoBox.Content = "Red, green, blue, white and amber channels.";
            }
            else if (capability is RBGCapability)
            {
                infoBox.Content = "Red, blue and green channels.";
            }
            else if (capability is GRBCapability)
            {
                infoBox.Content = "Green, red and blue channels.";
            }
            else if (capability is GBRCapability)
            {
                infoBox.Content = "Green, blue and red channels.";
            }
            else if (capability is BGRCapability)
            {
                infoBox.Content = "Blue, green and red channels.";
            }
            else if (capability is BRGCapability)
            {
                infoBox.Content = "Blue, red and green channels.";
            }
            else if (capability is HSLCapability)
            {
                infoBox.Content = "Hue, saturation and lightness channels.";
            }
            else if (capability is HSVCapability)
            {
                infoBox.Content = "Hue, saturation and value/intensity channels.";
            }
            else if (capability is CMYCapability)
            {
                infoBox.Content = "Cyan, magenta and yellow channels.";
            }
            else if (capability is CYMCapability)
            {
                infoBox.Content = "Cyan, yellow and magenta channels.";
            }

            modeControl.Capability = capability;

            // For any other capability the checkbox is collapsed and gets no click handler.
            if(m_capability is ColorMixingCapability)
            {
                ColorMixingCapability caps = (ColorMixingCapability)m_capability;
                vDimmerBox.IsChecked = caps.HasVirtualDimmer;
                vDimmerBox.Visibility = System.Windows.Visibility.Visible;
                vDimmerBox.Click += VDimmerBox_Click;
            }
            else
            {
                vDimmerBox.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void VDimmerBox_Click(object sender, RoutedEventArgs e)
        {
            // The type test guards the cast before the model is written.
            if (m_capability is ColorMixingCapability)
            {
                ColorMixingCapability caps = (ColorMixingCapability)m_capability;
                // IsChecked is a nullable bool; .Value reads the state the click left behind.
                caps.HasVirtualDimmer = vDimmerBox.IsChecked.Value;
            }
        }

        public EValueUnit ValueUnit
        {
            get;
            set;
        }

        private CapabilityContainerControl m_container;
        /// <summary>
        /// Keeps the container and hands it on to the mode control.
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
