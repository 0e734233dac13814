/*
 * Row for one KiNet output universe that edits its destination (Broadcast or an IP address) and
 * its port, storing both through KiNetServer.setUniverseConfig. The editable combo box holds a
 * "Broadcast" entry followed by the addresses the parent passes to setIPAddresses. Selecting an
 * item, pressing Return, or losing focus after typing commits the text. Each valid commit raises
 * IPAddressChange and flags addresses not yet in the list, so the parent can add them to the other
 * rows. m_isUpdating blocks commits and port writes while the control is being filled from code.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows.Controls;
using System.Windows.Input;

using LE2.Model.KiNet;

namespace LE2.View.Config
{
    /// <summary>
    /// Logique d'interaction pour KiNetUniverseControl.xaml
    /// </summary>
    public partial class KiNetUniverseControl : UserControl
    {
        private KiNetServer m_server;
        private int m_universeId;

        /// <summary>
        /// Added as the first item of the list, so index 0 represents broadcast.
        /// </summary>
        private string BROADCAST_LABEL = "Broadcast";
        private int m_displayedUniverseId = -1;
        private bool m_isModified = false;
        private string m_originalAddress = "";
        private bool m_isUpdating = false;

        public delegate void IPAddressChangeHandler(KiNetUniverseControl control, string newAddress, bool isNew);
        public event IPAddressChangeHandler IPAddressChange;

        public KiNetUniverseControl(KiNetServer server, int universeId, List<string> ipAddresses)
        {
            InitializeComponent();

            m_server = server;
            m_universeId = universeId;
            // Starts as the 0-based index; the parent replaces it through
            // updateUniverseIndicators.
            DisplayedUniverseId = universeId;

            this.ipAddressBox.StaysOpenOnEdit = true;
            this.ipAddressBox.IsEditable = true;
            this.ipAddressBox.IsTextSearchEnabled = true;

            // The list is filled before updateFromModel selects from it, and the handlers are
            // attached last so neither step writes back to the server.
            setIPAddresses(ipAddresses);
            updateFromModel();
            
            this.ipAddressBox.PreviewKeyDown += ipAddressBox_PreviewKeyDown;
            this.ipAddressBox.GotFocus += ipAddressBox_GotFocus;
            this.ipAddressBox.LostFocus += ipAddressBox_LostFocus;
            this.ipAddressBox.SelectionChanged += ipAddressBox_SelectionChanged;
            this.ipAddressBox.TextInput += ipAddressBox_TextInput;

            this.portBox.ValueChanged += PortBox_ValueChanged;
        }

        public void updateFromModel()
        {
            m_isUpdating = true;

            IPAddress ip;
            byte port;

            m_server.getUniverseConfig(m_universeId, out ip, out port);

            // A null address selects index 0, the Broadcast entry.
            if (ip != null)
                this.ipAddressBox.SelectedItem = ip.ToString();
            else
                this.ipAddressBox.SelectedIndex = 0;

            // Set inside the m_isUpdating window so PortBox_ValueChanged ignores it.
            this.portBox.Value = port;

            m_isUpdating = false;
        }

        public int DisplayedUniverseId
        {
            get
            {
                return m_displayedUniverseId;
            }
            set
            {
                if (m_displayedUniverseId == value)
                    return;

                m_displayedUniverseId = value;
                this.universeIdLabel.Text = string.Format("U{0}", m_displayedUniverseId);
            }
        }

        public void setIPAddresses(List<string> addresses)
        {

            m_isUpdating = true;

            // The displayed text is selected again after the list is rebuilt; unlike the sACN row,
            // there is no broadcast override here.
            string selected = this.ipAddressBox.Text;
            this.ipAddressBox.Items.Clear();

            this.ipAddressBox.Items.Add(BROADCAST_LABEL);

            foreach (string addr in addresses)
                this.ipAddressBox.Items.Add(addr);

            this.ipAddressBox.SelectedItem = selected;

            m_isUpdating = false;
        }

        private void ipAddressBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            m_isModified = false;
            m_originalAddress = this.ipAddressBox.Text;
        }

        private void ipAddressBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_isModified)
            {
                // Typed text is committed, then the box shows m_originalAddress, which onChange
                // sets to the committed text only when that text was valid.
                onChange(this.ipAddressBox.Text);

                this.ipAddressBox.Text = m_originalAddress;
                m_isModified = false;
            }
        }

        private void ipAddressBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return commits, but m_isModified is still set afterwards, so a later focus loss
            // commits the same text once more.
            if (e.Key == Key.Return)
                onChange(this.ipAddressBox.Text);
            
            m_isModified = true;
        }

        private void ipAddressBox_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            m_isModified = true;
        }

        private void ipAddressBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isUpdating)
                return;
            
            onChange(this.ipAddressBox.SelectedItem as string);
        }

        private void onChange(string text)
        {
            IPAddress ip = null;
            
            if (text != null)
            {
                bool isValid = false;

                // Broadcast reaches the server as a null address, together with the current port.
                if (text == BROADCAST_LABEL)
                    isValid = true;
                else if (IPAddress.TryParse(text, out ip))
                    isValid = true;

                if (isValid)
                {
                    // The port comes from the port box, so an address change also rewrites the
                    // port.
                    m_server.setUniverseConfig(m_universeId, ip, (byte)this.portBox.Value);

                    m_originalAddress = text;
                    m_isModified = false;

                    // isNew flags text absent from the items; the Broadcast label is always
                    // present, so it never counts as new.
                    if (IPAddressChange != null)
                        IPAddressChange(this, text, !isIPInChoices(text));
                }
            }
        }

        private void PortBox_ValueChanged(NumericEntryControl control)
        {
            if (m_isUpdating)
                return;

            IPAddress ip;
            byte port;

            // Reads the current address so only the port changes; the stored address is written
            // back unchanged.
            m_server.getUniverseConfig(m_universeId, out ip, out port);
            m_server.setUniverseConfig(m_universeId, ip, (byte)this.portBox.Value);
        }

        /// <summary>
        /// Checks whether the specified IP is in the combobox.
        /// </summary>
        /// <param name="ip">the IP to check</param>
        /// <returns>True if the specified IP is in the combobox, false if it needs to be added</returns>
        private bool isIPInChoices(string ip)
        {
            // Items are plain strings added by setIPAddresses.
            foreach (string item in this.ipAddressBox.Items)
            {
                if (item == ip)
                    return true;
            }

            return false;
        }

    }
}
