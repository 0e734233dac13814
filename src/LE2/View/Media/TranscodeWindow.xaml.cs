/*
 * Collects the settings for transcoding a video through a modal dialog whose properties read and
 * write its controls directly. Browse opens a WinForms save dialog seeded with the current path
 * and writes the chosen file back to DestPath. OK sets DialogResult to true only when the path is
 * not blank, the width is above 0 and, unless AutoHeight is on, the height is above 0.
 */
namespace LE2.View.Media {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using WinForm = System.Windows.Forms;

    /// <summary>
    /// Asks where and how a video is transcoded: destination file, width, height (or auto to keep the aspect ratio),
    /// contrast and brightness (-100..100, 0 = unchanged).
    /// </summary>
    public partial class TranscodeWindow : Window {
        public TranscodeWindow() {
            InitializeComponent();

            // A window can't be its own owner, so the owner is set only when this window is not
            // the main window.
            if (Application.Current != null && Application.Current.MainWindow != this) {
                Owner = Application.Current.MainWindow;
            }
            okBtn.Click += okBtn_Click;
            browseBtn.Click += browseBtn_Click;
            autoHeightCheck.Checked += (s, e) => heightBox.IsEnabled = false;
            autoHeightCheck.Unchecked += (s, e) => heightBox.IsEnabled = true;
            // This is set after the handlers are attached, so Checked runs and heightBox starts
            // disabled.
            autoHeightCheck.IsChecked = true;
        }

        public string DestPath {
            get { return destPathBox.Text; }
            set { destPathBox.Text = value; }
        }

        public int VideoWidth {
            get { return parseSize(widthBox); }
            set { widthBox.Text = value.ToString(); }
        }

        public int VideoHeight {
            get { return parseSize(heightBox); }
            set { heightBox.Text = value.ToString(); }
        }

        public bool AutoHeight {
            get { return autoHeightCheck.IsChecked == true; }
            set { autoHeightCheck.IsChecked = value; }
        }

        public double Contrast {
            // The slider value is rounded to a whole number, e.g. 12.6 gives 13.
            get { return Math.Round(contrastSlider.Value); }
            set { contrastSlider.Value = value; }
        }

        public double Brightness {
            get { return Math.Round(brightnessSlider.Value); }
            set { brightnessSlider.Value = value; }
        }

        private static int parseSize(TextBox box) {
            int size;
            // Text that is not an integer, such as "" or "12px", gives 0, which okBtn_Click then
            // rejects.
            return int.TryParse(box.Text.Trim(), out size) ? size : 0;
        }

        private void browseBtn_Click(object sender, RoutedEventArgs e) {
            WinForm.SaveFileDialog dlg = new WinForm.SaveFileDialog();
            dlg.Filter = "AVI (*.avi)|*.avi";
            dlg.FileName = System.IO.Path.GetFileName(DestPath);
            dlg.InitialDirectory = System.IO.Path.GetDirectoryName(DestPath);
            if (dlg.ShowDialog() == WinForm.DialogResult.OK) {
                DestPath = dlg.FileName;
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e) {
            // Each check that fails focuses its box and returns, which leaves the dialog open; the
            // first invalid field in this order gets the focus.
            if (DestPath.Trim() == "") {
                destPathBox.Focus();
                return;
            }
            if (VideoWidth <= 0) {
                widthBox.Focus();
                return;
            }
            // The height box is ignored while AutoHeight is checked.
            if (!AutoHeight && VideoHeight <= 0) {
                heightBox.Focus();
                return;
            }
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}
