/*
 * Fills a dialog centred on the main window with the application version and bitness, plus the
 * runtime, OS, memory and CPU details from the SystemInfo passed in. It also offers a button that
 * copies those details and the licence text to the clipboard.
 */
using LE2.Model;
using LE2.Model.Licence;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Help
{
    /// <summary>
    /// Logique d'interaction pour AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        private LE2.Model.SystemInfo m_info;
        private LicenceManager m_licenceManager;

        public AboutWindow(LE2.Model.SystemInfo info, LicenceManager licenceManager)
        {
            InitializeComponent();
            m_info = info;
            m_licenceManager = licenceManager;

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // CenterOwner only centres if an owner is set, so the main window is assigned as owner
            // here.
            this.Owner = App.Current.MainWindow;


            string versionString = m_info.AppVersion.ToString();

            // Bitness comes from a static property of SystemInfo, not from the instance passed in.
            if (SystemInfo.Is64BitsApp)
            {
                versionString += " (64 bits)";
            }
            else
            {
                versionString += " (32 bits)";
            }

            versionBox.Content = versionString;

            clrBox.Content = m_info.CLR.ToString();
            osBox.Content = m_info.OS;
            ramBox.Content = m_info.RAM;
            cpuBox.Content = m_info.CPU;

            copyToClipboardBtn.Click += copyToClipboardBtn_Click;
            okBtn.Click += okBtn_Click;
        }

        void copyToClipboardBtn_Click(object sender, RoutedEventArgs e)
        {
            // The licence part goes after a carriage return; when no licence is loaded, the
            // literal "no" is appended instead.
            Clipboard.SetDataObject(m_info.ToString() + "\r" + (m_licenceManager.Licence != null ? "license: " + m_licenceManager.Licence.ToString() : "no"));
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
