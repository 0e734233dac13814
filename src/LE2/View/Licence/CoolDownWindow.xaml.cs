/*
 * Shows the machine's hardware ID with a QR code tooltip, plus buy and OK buttons. When wait is
 * true, the window cannot be closed until a 30-second countdown reaches zero. The Closing handler
 * cancels every close while m_countdown is above zero, and the timer tick enables OK and stops
 * itself at zero. With wait false, the countdown is zeroed at once so closing works immediately. A
 * licence status with errors hides the buy button and shows the status box.
 */
using LE.View;
using LE2.Model.Licence;
using LE2.Model.Media;
using QRCoder;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Timer = System.Windows.Forms.Timer;

namespace LE2.View.Licence
{
    public partial class CoolDownWindow : Window
    {
        /// <summary>
        /// Seconds left before closing is allowed. It must reach zero, by timer or by wait being
        /// false, or Closing cancels every close.
        /// </summary>
        int m_countdown = 30;
        IMainView m_view;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that started it, so the handler can
        /// touch the WPF controls directly.
        /// </summary>
        readonly Timer m_timer = new Timer();

        public CoolDownWindow(IMainView view, bool wait)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Owner = Application.Current.MainWindow;
            m_view = view;

            licenseCode.Text = view.LicenceManager.SystemInfo.UniqueID2;

            LicenceWindow.initQrCodeForHardwareId(hardwareIdBox, licenseCode.Text);

            if (wait)
            {
                m_timer.Interval = 1000;
                m_timer.Tick += m_timer_Tick;
                m_timer.Start();

                okBtn.IsEnabled = false;
            }
            else
            {
                // Zeroing here matters: left at 30, the Closing handler would block the window
                // forever, because no timer runs in this branch.
                m_countdown = 0;
                countdownBox.Visibility = Visibility.Collapsed;
                ShowInTaskbar = true;
            }

            okBtn.Click += okBtn_Click;
            buyBtn.Click += buyBtn_Click;
            countdownBox.Content = m_countdown.ToString();

            if (m_view.LicenceManager.Status.HasErrors)
            {
                buyBtn.Visibility = Visibility.Hidden;
                statusBox.Visibility = Visibility.Visible;
            }

            Closing += CoolDownWindow_Closing;
        }

        private void buyBtn_Click(object sender, RoutedEventArgs e)
        {
            m_view.openBuyLicense();
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void CoolDownWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = (m_countdown > 0);
        }

        void m_timer_Tick(object sender, System.EventArgs e)
        {
            // Starting at 30 with a 1000 ms interval, the thirtieth tick reaches zero, about 30
            // seconds after opening.
            m_countdown--;

            if (m_countdown == 0)
            {
                countdownBox.Visibility = Visibility.Collapsed;
                m_timer.Stop();
                okBtn.IsEnabled = true;
            }
            else
            {
                countdownBox.Content = m_countdown.ToString();
            }
        }
    }
}
