using Acn;
using LE2.Model.OSC;
using LE2.Model.Property;
using LE2.ViewModel.PropertyEditor;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ValueType = Acn.ValueType;

namespace LE2.View.Config.OSC
{
    /// <summary>
    /// Logique d'interaction pour OSCExtraOutputsControl.xaml
    /// </summary>
    public partial class OSCExtraOutputsControl : UserControl
    {
        private OSCOutputManager m_manager;

        public OSCExtraOutputsControl()
        {
            InitializeComponent();
        }

        public void init(OSCOutputManager manager)
        {
            m_manager = manager;
            populate();
        }

        public void release()
        {
        }

        private void populate()
        {
            ObservableCollection<OSCExtraOutputViewModel> all = new ObservableCollection<OSCExtraOutputViewModel>();

            // populate extra outputs
            foreach (OSCOutputManager.ExtraOutputValue extra in m_manager.ExtraOutputs)
                all.Add(new OSCExtraOutputViewModel(m_manager, extra));

            grid.ItemsSource = all;
            grid.SelectionMode = Microsoft.Windows.Controls.DataGridSelectionMode.Single;
            grid.HeadersVisibility = Microsoft.Windows.Controls.DataGridHeadersVisibility.Column;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
        }
    }
}
