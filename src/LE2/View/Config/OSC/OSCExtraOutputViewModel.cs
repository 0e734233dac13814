/*
 * Binds one extra output's channel and address. Only address edits are handled: the channel and
 * the new text are passed to the manager's setExtraOutput, and whatever text it returns is shown
 * when it differs from what was typed.
 */
using System.Windows;
using System.Windows.Controls;
using LE2.Model.OSC;
using static LE2.Model.OSC.OSCOutputManager;


namespace LE2.View.Config.OSC
{
    class OSCExtraOutputViewModel : DependencyObject
    {

        static OSCExtraOutputViewModel()
        {
            AddressProperty = DependencyProperty.Register("Address", typeof(string), typeof(OSCExtraOutputViewModel), new PropertyMetadata("", onAddressChanged));
            // Without metadata, Channel defaults to 0 and has no change callback, so its changes
            // are never sent to the manager.
            ChannelProperty = DependencyProperty.Register("Channel", typeof(int), typeof(OSCExtraOutputViewModel));
        }

        /// <summary>
        /// Channel is seeded before Address because the address callback reads Channel; in the
        /// other order the manager would be called with the default channel 0. Seeding Address runs
        /// that callback unless the address is empty.
        /// </summary>
        public OSCExtraOutputViewModel(OSCOutputManager manager, ExtraOutputValue output)
        {
            m_manager = manager;
            SetValue(ChannelProperty, output.channel);
            SetValue(AddressProperty, output.address);
        }

        OSCOutputManager m_manager;


        public static readonly DependencyProperty AddressProperty; // The address value
        public static readonly DependencyProperty ChannelProperty; // The channel value

        public string Address { get { return GetValue(AddressProperty) as string; } set { SetValue(AddressProperty, value); } }
        public int Channel { get { return (int)GetValue(ChannelProperty); } set { SetValue(ChannelProperty, value); } }



        private static void onAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as OSCExtraOutputViewModel;
            if (item == null)
            {
                return;
            }

            var input = e.NewValue as string;
            var final = item.m_manager.setExtraOutput(item.Channel, input);
            if (input != final)
            {
                // Setting the returned text runs this callback again with that text as the input.
                item.Address = final;
            }
        }
    }
}
