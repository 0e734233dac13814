/*
 * Shows the general settings and writes each edit straight back, either to the application
 * settings object or to the main view passed to the constructor. The constructor first loads the
 * current values into the controls and only then attaches the change handlers, so this initial
 * loading never writes anything back. After that, each handler pushes one control's value to its
 * target as soon as it changes. The firewall button runs a separate sequence of checks, then adds
 * and removes firewall rules. Failures in the handlers that use a try block are reported through
 * the main view's event handler rather than thrown.
 */
using LE.View;
using LE2.Model;
using System;
using System.Windows.Controls;


namespace LE2.View.Config
{
    /// <summary>
    /// Logique d'interaction pour GeneralConfigControl.xaml
    /// </summary>
    public partial class GeneralConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Main view kept for the handlers; it supplies the startup, backup and error-reporting
        /// members they use.
        /// </summary>
        private IMainView m_mainView;

        public GeneralConfigControl(IMainView mainView)
        {
            InitializeComponent();
            Properties.Settings settings = Properties.Settings.Default;

            // The stored rate goes through restrainValue with the numeric control's own MinValue
            // and MaxValue as bounds before it is shown.
            outputRate.Value = (int)LE.Model.Constants.restrainValue(settings.outputRate, (int)outputRate.MinValue, (int)outputRate.MaxValue);
            simulationMultiplier.Value = (int)LE.Model.Constants.restrainValue(settings.simulationMultiplier, (int)simulationMultiplier.MinValue, (int)simulationMultiplier.MaxValue);
            
            runAtStartupBox.IsChecked = mainView.RunAtStartup;
            // The startup mode list is enabled only while run at startup is checked;
            // RunAtStartupBox_Click keeps this link up to date afterwards.
            autoLoadMode.IsEnabled = runAtStartupBox.IsChecked.Value;
            // The list holds boxed enum values, so AutoLoadMode_SelectionChanged can cast
            // SelectedItem straight back to ERunAtStartupMode.
            autoLoadMode.ItemsSource = new ERunAtStartupMode[] { ERunAtStartupMode.normal, ERunAtStartupMode.minimized, ERunAtStartupMode.locked };
            autoLoadMode.SelectedItem = mainView.RunAtStartupMode;

            // A chained assignment: the SaveBackups value both checks the box and enables the
            // backup folder panel.
            saveBackupsBox.IsChecked = backupDirPanel.IsEnabled = mainView.SaveBackups;
            backupDirBox.Text = mainView.BackupsDir;

            // The handlers are attached only after every control has its initial value. Otherwise,
            // setting Text or SelectedItem above would fire them and write the same values
            // straight back.
            outputRate.ValueChanged += outputRate_ValueChanged;
            simulationMultiplier.ValueChanged += simulationMultiplier_ValueChanged;
            runAtStartupBox.Click += RunAtStartupBox_Click;
            autoLoadMode.SelectionChanged += AutoLoadMode_SelectionChanged;
            saveBackupsBox.Click += SaveBackupsBox_Click;
            backupDirBox.TextChanged += BackupDirBox_TextChanged;
            backupDirBrowseBtn.Click += BackupDirBrowseBtn_Click;
            backupDirDefaultBtn.Click += BackupDirDefaultBtn_Click;
            configureFirewallBtn.Click += ConfigureFirewallBtn_Click;

            m_mainView = mainView;
        }

        /// <summary>
        /// The checks run in order, and each can stop early: the firewall must be enabled, the
        /// process must have administrator rights, and the user must confirm. Only then does it add
        /// or update three rules: outbound UDP, inbound UDP and inbound TCP.
        /// </summary>
        private void ConfigureFirewallBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if(!FirewallHelpers.isFirewallEnabled())
                {
                    m_mainView.EventHandler.onInfo("The Windows firewall is already deactivated.", "");
                    return;
                }
                if (!LE.View.ViewConstants.isRunAsAdmin())
                {
                    m_mainView.EventHandler.onWarning("Administrator Privileges Required", "To configure the firewall, you need to run Jalromex as an administrator. Close Jalromex, right-click on the application shortcut and select 'Run as administrator'.");
                    return;
                }
                DoYouWantToWindow dialog = new DoYouWantToWindow("The Windows firewall is enabled and may be blocking network traffic. This will add rules to let Jalromex uses the network.", "Configure", "Cancel");
                if (dialog.show() != System.Windows.Forms.DialogResult.Yes)
                    return;
            
                FirewallHelpers.addOrModifyRule("Jalromex UDP out", FirewallHelpers.EDirection.outbound, FirewallHelpers.EProtocol.udp, "*", false);
                FirewallHelpers.addOrModifyRule("Jalromex UDP in", FirewallHelpers.EDirection.inbound, FirewallHelpers.EProtocol.udp, "*", false);
                FirewallHelpers.addOrModifyRule("Jalromex TCP in", FirewallHelpers.EDirection.inbound, FirewallHelpers.EProtocol.tcp, "*", false);
                // After the named rules are in place, it removes any rule named after the entry
                // executable's file name and any rule named after the assembly title.
                FirewallHelpers.removeRule(System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location));
                var attrs = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
                // The title rule is removed only when the executing assembly actually has an
                // AssemblyTitleAttribute.
                if (attrs != null && attrs.Length > 0)
                    FirewallHelpers.removeRule(((System.Reflection.AssemblyTitleAttribute)attrs[0]).Title);
                m_mainView.EventHandler.onInfo("Firewall configured", "");
            }
            catch (Exception ex)
            {
                // Any exception from the checks, the dialog or the rule calls ends up here, so
                // some rules may already have been changed when the error is reported.
                m_mainView.EventHandler.onError("Unable to configure the firewall", ex);
            }
        }

        private void BackupDirDefaultBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, and BackupDirBox_TextChanged then writes the
            // empty text to BackupsDir.
            backupDirBox.Text = "";
        }

        private void BackupDirBrowseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                // The dialog starts at the current backup folder only when one is set. If the user
                // cancels, the box is left as it was.
                if (m_mainView.BackupsDir != "")
                    dialog.SelectedPath = m_mainView.BackupsDir;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                // This assignment goes through BackupDirBox_TextChanged, which stores the chosen
                // path.
                backupDirBox.Text = dialog.SelectedPath;
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Error selecting directory for backups", ex);
            }
        }

        private void BackupDirBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change, so each typed character updates BackupsDir at once, with
            // no separate confirm step.
            m_mainView.BackupsDir = backupDirBox.Text;
        }

        private void SaveBackupsBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // SaveBackups is assigned first, and the same value then enables or disables the
            // backup folder panel.
            backupDirPanel.IsEnabled = m_mainView.SaveBackups = saveBackupsBox.IsChecked.Value;
        }

        private void RunAtStartupBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_mainView.RunAtStartup = runAtStartupBox.IsChecked.Value;
                // If the RunAtStartup setter throws, this line is skipped and the mode list keeps
                // its previous enabled state.
                autoLoadMode.IsEnabled = m_mainView.RunAtStartup;
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Error changing auto run", ex);
            }
        }

        private void AutoLoadMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // If SelectedItem is null, the unboxing cast throws, and the catch block reports
                // the error.
                m_mainView.RunAtStartupMode = (ERunAtStartupMode)autoLoadMode.SelectedItem;
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Error changing run at startup", ex);
            }
        }

        private void simulationMultiplier_ValueChanged(NumericEntryControl control)
        {
            // Each value change writes straight to the default settings object.
            Properties.Settings.Default.simulationMultiplier = (int)this.simulationMultiplier.Value;
        }

        private void outputRate_ValueChanged(NumericEntryControl control)
        {
            Properties.Settings.Default.outputRate = (int)this.outputRate.Value;
        }
    }
}
