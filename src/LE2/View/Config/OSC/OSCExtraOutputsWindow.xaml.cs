/*
 * A dialog for the output manager's extra outputs, centred on the main window. It starts message
 * logging and hands the manager to its mapping control. Closing it unsubscribes from MessageLog
 * and releases the control. Escape closes it unless an element has already handled the key.
 */
using LE2.Model.OSC;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace LE2.View.Config.OSC
{
    public partial class OSCExtraOutputsWindow : Window
    {
        OSCOutputManager m_manager;


        public OSCExtraOutputsWindow(OSCOutputManager manager)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The minimum size is the size set by InitializeComponent, so the window can grow but
            // not shrink below its layout.
            this.MinWidth = this.Width;
            this.MinHeight = this.Height;

            m_manager = manager;

            m_manager.startLoggingMessages();
            m_manager.MessageLog += M_manager_MessageLog;

            mappingControl.init(manager);

            Closed += OSCExtraOutputsWindow_Closed;
        }




        private void M_manager_MessageLog(string message)
        {
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Handled is checked so that an Escape already consumed by a child element does not
            // also close the window.
            if (!e.Handled)
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            }
        }


        private void OSCExtraOutputsWindow_Closed(object sender, EventArgs e)
        {
            m_manager.MessageLog -= M_manager_MessageLog;

            mappingControl.release();
        }



    }
}
