/*
 * Presents one input address mapping as four bindable properties whose change callbacks write each
 * edit straight into the mapping. Channel, minimum and maximum edits on a row that belongs to the
 * shared selection are repeated on every other selected row. The selection's IsUpdating flag, set
 * around that loop, keeps each repeated edit from starting a loop of its own. Channel edits move
 * the other rows by the same offset, while minimum and maximum are copied unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LE2.Model.OSC;
using static LE2.Model.OSC.OSCInputManager;


namespace LE2.View.Config.OSC
{

    class OSCAddressMappingViewModel : DependencyObject
    {

        static OSCAddressMappingViewModel()
        {
            AddressProperty = DependencyProperty.Register("Address", typeof(string), typeof(OSCAddressMappingViewModel), new PropertyMetadata(string.Empty, onAddressChanged));
            ChannelProperty = DependencyProperty.Register("Channel", typeof(int), typeof(OSCAddressMappingViewModel), new PropertyMetadata(0, onChannelChanged));
            MinimumProperty = DependencyProperty.Register("Minimum", typeof(float), typeof(OSCAddressMappingViewModel), new PropertyMetadata(0.0f, onMinimumChanged));
            MaximumProperty = DependencyProperty.Register("Maximum", typeof(float), typeof(OSCAddressMappingViewModel), new PropertyMetadata(1.0f, onMaximumChanged));
        }

        /// <summary>
        /// The mapping and selection are stored before the properties are seeded because SetValue
        /// runs the change callbacks, which read both. During seeding the channel delta is zero and
        /// the new row cannot yet be in the selection, so nothing is propagated.
        /// </summary>
        public OSCAddressMappingViewModel(AddressMapping mapping, OSCAddressMappingSelection selection)
        {
            m_mapping = mapping;
            m_selection = selection;
            SetValue(AddressProperty, mapping.Address);
            SetValue(ChannelProperty, mapping.channel);
            SetValue(MinimumProperty, mapping.min);
            SetValue(MaximumProperty, mapping.max);
        }

        AddressMapping m_mapping;
        OSCAddressMappingSelection m_selection;


        public static readonly DependencyProperty AddressProperty; // The address value
        public static readonly DependencyProperty ChannelProperty; // The channel value
        public static readonly DependencyProperty MinimumProperty; // The min value
        public static readonly DependencyProperty MaximumProperty; // The max value

        public string Address { get { return GetValue(AddressProperty) as string; } set { SetValue(AddressProperty, value); } }
        public int Channel { get { return (int)GetValue(ChannelProperty); } set { SetValue(ChannelProperty, value); } }
        public float Minimum { get { return (float)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public float Maximum { get { return (float)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }



        private static void onAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as OSCAddressMappingViewModel;
            if (item == null)
            {
                return;
            }

            try
            {
                // A null new value makes Trim throw, and so does any exception from the mapping's
                // Address setter. Either way the catch restores the previous text, which runs this
                // callback once more with that text.
                item.m_mapping.Address = (e.NewValue as string).Trim();
            }
            catch
            {
                item.Address = e.OldValue as string;
            }
        }
        private static void onChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as OSCAddressMappingViewModel;
            if (item == null)
            {
                return;
            }


            // The offset is measured against the channel stored in the mapping, not the old
            // property value. When the correction below sets the property back to the stored
            // channel, the delta is zero and the callback stops here. Example: stored 5, typed 8,
            // delta 3.
            int delta = (int)e.NewValue - item.m_mapping.channel;
            if (delta == 0)
            {
                return;
            }

            item.m_mapping.setChannel((int)e.NewValue);

            // If setChannel kept a value other than the one requested, the row shows the stored
            // value and the edit is not passed on to the other rows.
            if (item.m_mapping.channel != (int)e.NewValue)
            {
                item.Channel = item.m_mapping.channel;
            }


            else if (!item.m_selection.IsUpdating && item.m_selection.SelectedItems.Contains(item))
            {
                item.m_selection.IsUpdating = true;
                // Each other row's Channel setter runs that row's own callback, which calls its
                // own setChannel; with IsUpdating set, none of them walks the selection again.
                // With a delta of 3, a selected row on channel 10 moves to 13.
                foreach (var it in item.m_selection.SelectedItems)
                {
                    if (it != item)
                    {
                        it.Channel = it.Channel + delta;
                    }
                }
                item.m_selection.IsUpdating = false;
            }




        }
        private static void onMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as OSCAddressMappingViewModel;
            if (item == null)
            {
                return;
            }

            // Minimum and maximum are written to the mapping fields directly, while channel goes
            // through the mapping's setChannel.
            item.m_mapping.min = (float)e.NewValue;

            if (!item.m_selection.IsUpdating && item.m_selection.SelectedItems.Contains(item))
            {
                item.m_selection.IsUpdating = true;
                foreach (var it in item.m_selection.SelectedItems)
                {
                    if (it != item)
                    {
                        // Every other selected row receives the same minimum, not an offset, and
                        // its own callback stores it in its mapping.
                        it.Minimum = (float)e.NewValue;
                    }
                }
                item.m_selection.IsUpdating = false;
            }
        }
        private static void onMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as OSCAddressMappingViewModel;
            if (item == null)
            {
                return;
            }

            item.m_mapping.max = (float)e.NewValue;

            if (!item.m_selection.IsUpdating && item.m_selection.SelectedItems.Contains(item))
            {
                item.m_selection.IsUpdating = true;
                foreach (var it in item.m_selection.SelectedItems)
                {
                    if (it != item)
                    {
                        it.Maximum = (float)e.NewValue;
                    }
                }
                item.m_selection.IsUpdating = false;
            }
        }

    }
}
