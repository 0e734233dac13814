/*
 * Shows the current licence state and list, and lets the user import, export or delete licence
 * files. populate redraws everything from LicenceManager. It runs at construction, after an
 * import, and whenever the manager raises LicenceChange. The LicenceChange subscription is removed
 * in the Closed handler so the manager does not keep calling a closed window. The static
 * initQrCodeForHardwareId attaches a QR code tooltip to a hardware ID box and is also used by the
 * cooldown window.
 */
using LE.View;
using LE2.Model.Licence;
using LE2.Model.Media;
using QRCoder;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace LE2.View.Licence
{
    public partial class LicenceWindow : Window
    {
        LicenceManager m_manager;
        IMainView m_view;

        public LicenceWindow(LicenceManager manager, IMainView view)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Owner = Application.Current.MainWindow;

            m_manager = manager;
            m_view = view;
            licenseCode.Text = m_manager.SystemInfo.UniqueID2;

            // Subscribed before the first populate, so a change raised from here on triggers a
            // refresh.
            m_manager.LicenceChange += M_manager_LicenceChange;

            populate();

            okBtn.Click += okBtn_Click;
            importBtn.Click += importBtn_Click;
            exportBtn.Click += exportBtn_Click;
            Closed += LicenceWindow_Closed;
        }

        /// <summary>
        /// Encodes the ID as a QR code with error correction level Q, which recovers about a
        /// quarter of damaged modules. It draws 20 pixels per module, dark grey on white, with a
        /// quiet zone. The result is set as the box's tooltip, placed above the box. Each call
        /// builds a new tooltip and replaces the previous one.
        /// </summary>
        public static void initQrCodeForHardwareId(FrameworkElement hardwareIdBox, string hardwareId)
        {
            using (QRCodeGenerator qrGenerator1 = new QRCodeGenerator())
            {
                using (QRCodeData qrCodeData = qrGenerator1.CreateQrCode(hardwareId, QRCodeGenerator.ECCLevel.Q, false))
                using (QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData))
                using (System.Drawing.Bitmap qrBitmap = qrCode.GetGraphic(20, System.Drawing.Color.FromArgb(255, 20, 20, 20), System.Drawing.Color.FromArgb(255, 255, 255, 255), true))
                {
                    Image qrCodeImage = new Image()
                    {
                        Source = BitmapHelpers.convertToBitmapSource(qrBitmap, 296)
                    };

                    ToolTip tooltip = new ToolTip { Content = qrCodeImage, BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)) };
                    ViewConstants.configureInstantValueToolTip(hardwareIdBox);
                    ToolTipService.SetPlacement(hardwareIdBox, System.Windows.Controls.Primitives.PlacementMode.Top);
                    ToolTipService.SetHorizontalOffset(hardwareIdBox, 0);
                    hardwareIdBox.ToolTip = tooltip;
                }
            }
        }

        private void LicenceWindow_Closed(object sender, EventArgs e)
        {
            m_manager.LicenceChange -= M_manager_LicenceChange;
        }

        /// <summary>
        /// BeginInvoke queues populate on this window's dispatcher, so it runs on the UI thread
        /// whatever thread raises LicenceChange.
        /// </summary>
        private void M_manager_LicenceChange(Model.Licence.Licence licence)
        {
            Dispatcher.BeginInvoke(new Action(() => { populate(); }));
        }

        /// <summary>
        /// With status errors, the reset panel is shown and import is disabled, so the delete path
        /// in that panel is what clears the state. Otherwise the list is filled and the trial or
        /// licensed text is chosen from the licence type. Export is shown only when a licence file
        /// exists. The QR tooltip is rebuilt on every call.
        /// </summary>
        private void populate()
        {
            if (m_manager.Status.HasErrors)
            {
                titleBox.Content = "Oops, there's a problem with your license:";
                currentBox.Content = m_manager.Status.ToString();
                resetPanel.Visibility = Visibility.Visible;
                importBtn.IsEnabled = false;
            }
            else
            {
                if (m_manager.Licences.Count == 0)
                    titleBox.Content = "Here are your licenses.";

                licenceList.populate(m_manager);

                string status = "You are running in TRIAL mode. Perfect to prepare your show and buy when you're ready.";
                // MODE_NONE means no active licence, so the trial text stays. Any other type shows
                // the licensed text.
                if (m_manager.Licence.Type != Model.Licence.Licence.LicenceType.MODE_NONE)
                    status = "You have a valid license - thanks, you're Awesome!";

                currentBox.Content = status;
                resetPanel.Visibility = Visibility.Collapsed;
                importBtn.IsEnabled = true;
            }

            exportBtn.Visibility = m_manager.HasLicenceFile ? Visibility.Visible : Visibility.Collapsed;

            initQrCodeForHardwareId(hardwareIdBox, licenseCode.Text);
        }

        void release()
        {
            licenceList.release();
        }

        private void importBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "License file (*.xml)|*.xml";
            // Any result other than OK, including closing the dialog, leaves without importing.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            try
            {
                // The return value is the number of new licences. Zero is reported as an info
                // message, not as an error.
                int count = m_manager.importFile(dlg.FileName);
                if (count > 0)
                    m_view.EventHandler.onInfo(count.ToString() + ViewConstants.pluralize(" license", count) + " imported.", "");
                else
                    m_view.EventHandler.onInfo("No new license imported.", "It looks like there is no new license in this file.");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error loading the license file", ex);
            }

            // This runs after both success and failure, so the window reflects whatever the
            // manager now holds.
            populate();
        }

        private void exportBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            // The dialog opens in the manager's licence folder. CheckFileExists is false so a new
            // backup file name can be typed.
            dlg.InitialDirectory = m_manager.LicenseDirectory;
            dlg.Filter = "License file (*.xml)|*.xml";
            dlg.CheckFileExists = false;
            dlg.AddExtension = true;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            try
            {
                m_manager.export(dlg.FileName);

                m_view.EventHandler.onInfo("Backup Created", "");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error saving license file", ex);
            }
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes goes on. Any other answer leaves the licence untouched.
            if (new DoYouWantToWindow("Do you want to delete the license? You'll be able to import a new license after.", "Delete", "Cancel") { Owner = m_view.MainWindow }.show() != System.Windows.Forms.DialogResult.Yes)
                return;

            try
            {
                m_manager.deleteAndClearErrors();
                m_view.EventHandler.onInfo("License Deleted", "You can now import your new license.");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error deleting the license file", ex);
            }
        }
    }
}
