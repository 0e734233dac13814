/*
 * Shows the OSC manager's extra outputs in a single-selection data grid, one view model per
 * output, built when init receives the manager.
 */
using LE2.Model.OSC;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config.OSC
{
    /// <summary>
    /// Logique d'interaction pour OSCExtraOutputsControl.xaml
    /// </summary>
    public partial class OSCExtraOutputsControl : UserControl
    {
        /// <summary>
        /// Set only by init; populate reads it, so init must run first.
        /// </summary>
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
            // Each call builds a new collection that replaces the grid's source, so repeated calls
            // never duplicate rows.
            ObservableCollection<OSCExtraOutputViewModel> all = new ObservableCollection<OSCExtraOutputViewModel>();

            // populate extra outputs
            foreach (OSCOutputManager.ExtraOutputValue extra in m_manager.ExtraOutputs)
                all.Add(new OSCExtraOutputViewModel(m_manager, extra));

            grid.ItemsSource = all;
            grid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
            grid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
            // Rows mirror only the manager's list, so users cannot add or delete them here.
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
        }
    }
}
