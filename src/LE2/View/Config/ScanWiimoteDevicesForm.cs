/*
 * A borderless progress window for a Wiimote scan driven by a WorkProgress. It shows the work's
 * subtitle and lets the user request cancellation. It closes itself only when the work reports
 * Ended, and refuses every earlier close attempt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using LE.Model;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for ScanWiimoteDevicesForm.xaml
    /// </summary>
    public partial class ScanWiimoteDevicesForm : Window
    {
        /// <summary>
        /// Set in onEnd on the UI thread and read in OnClosing.
        /// </summary>
        volatile bool m_ended = false;
        WorkProgress m_workProgress;

        public ScanWiimoteDevicesForm(WorkProgress workProgress)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Owner = System.Windows.Application.Current.MainWindow;
            this.AllowsTransparency = true;
            this.Opacity = 0.95;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStyle = WindowStyle.None;

            m_workProgress = workProgress;
            waitBar.IsIndeterminate = true;

            cancelBtn.Click += cancelBtn_Click;

            workProgress.TitleChange += new WorkProgress.TitleChangeHandler(workProgress_TitleChange);
            workProgress.Ended += new WorkProgress.EndedHandler(workProgress_Ended);
        }

        void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the window stays open until the work raises Ended.
            // Disabling the button prevents a second request.
            m_workProgress.IsCancelled = true;
            this.cancelBtn.IsEnabled = false;
        }

        void workProgress_TitleChange(string title, string subTitle)
        {
            // The event may be raised off the UI thread, so the update is queued on the
            // dispatcher.
            this.Dispatcher.BeginInvoke(new MethodInvoker(delegate ()
            {
                statusBox.Text = subTitle;
            }));
        }

        void workProgress_Ended()
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(delegate ()
            {
                onEnd();
            }));
        }

        void onEnd()
        {
            m_ended = true;
            // A new delegate for the same target and method compares equal, so this removes the
            // subscription added in the constructor.
            m_workProgress.Ended -= new WorkProgress.EndedHandler(workProgress_Ended);
            m_workProgress.TitleChange -= new WorkProgress.TitleChangeHandler(workProgress_TitleChange);
            this.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close before the work ends, such as Alt+F4, is cancelled.
            e.Cancel = !m_ended;
            base.OnClosing(e);
        }
    }
}
