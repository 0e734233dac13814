/*
 * A modal window with two entry points. One subscribes to the updater's result once the window has
 * loaded and starts an asynchronous check. The other opens directly on the available-update
 * message. The result is OK only if the install button was pressed and Cancel otherwise.
 */
using System;
using System.Windows;
using LE.View;
using LE2.Model;

namespace LE2.View
{
    /// <summary>
    /// Checks the update server for a newer version and offers to install it: show() checks first,
    /// showWhenUpdateIsAvailable() is for an update already found. OK means install.
    /// </summary>
    public partial class CheckForUpdateWindow : Window
    {
        private readonly AppUpdater m_updater;
        /// <summary>
        /// Starts as Cancel, so closing by the close button or the title bar reports no install.
        /// </summary>
        private System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.Cancel;

        public CheckForUpdateWindow(AppUpdater updater, IMainView view)
        {
            InitializeComponent();
            m_updater = updater;
            Owner = view.MainWindow;
        }

        public System.Windows.Forms.DialogResult show()
        {
            // The check starts only once the window is loaded, so its result always has a window
            // to update.
            Loaded += (s, e) =>
            {
                m_updater.CheckForUpdateResult += updater_CheckForUpdateResult;
                m_updater.checkForUpdateAsync();
            };
            ShowDialog();
            // Unsubscribes after the dialog closes, so a later check does not touch this window.
            m_updater.CheckForUpdateResult -= updater_CheckForUpdateResult;
            return m_result;
        }

        public System.Windows.Forms.DialogResult showWhenUpdateIsAvailable()
        {
            showAvailable();
            ShowDialog();
            return m_result;
        }

        private void updater_CheckForUpdateResult(bool isUpdateAvailable, Exception error)
        {
            // Marshals the update to the window's thread, since its controls can only be changed
            // there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (error != null) messageBox.Text = "Unable to reach the update server: " + error.Message;
                else if (isUpdateAvailable) showAvailable();
                else messageBox.Text = "Jalromex is up to date.";
            }));
        }

        private void showAvailable()
        {
            messageBox.Text = "A new version of Jalromex is available. Install it now? Jalromex will close.";
            // The install button is enabled only here, so OK can be chosen only once an update is
            // known.
            installBtn.IsEnabled = true;
        }

        private void installBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
