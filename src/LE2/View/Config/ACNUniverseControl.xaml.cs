/*
 * Lets the user pick or type the unicast address for one ACN universe in an editable combo box.
 * The box's first item is the multicast label and the rest are the supplied addresses. A choice is
 * written to the ACNServer when it is committed: by a selection, by Enter, or on losing focus
 * after edits. IPAddressChange then reports the accepted text and flags it as new when it is not
 * yet one of the items. m_isUpdating silences the selection handler while the code itself refills
 * or reselects the box.
 */
using LE2.Model.ACN;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for ACNUniverseControl.xaml
    /// </summary>
    public partial class ACNUniverseControl : UserControl
    {
        ACNServer m_server;
        int m_universeId;
        /// <summary>
        /// Set by key presses and text input after focus was taken; LostFocus uses it to decide
        /// whether typed text still has to be committed.
        /// </summary>
        bool m_isModified = false;
        /// <summary>
        /// True while items or selection are changed in code, so that ipAddressBox_SelectionChanged
        /// does not write those changes back to the server.
        /// </summary>
        bool m_isUpdating = false;


        string MULTICAST_LABEL = "Multicast";

        public delegate void IPAddressChangeHandler(ACNUniverseControl control, string newAddress, bool isNew);
        public event IPAddressChangeHandler IPAddressChange;

        /// <summary>
        /// Starts at -1 so that the constructor's first assignment of a non-negative id passes the
        /// equality check and fills the label.
        /// </summary>
        int m_displayedUniverseId = -1;
        /// <summary>
        /// Text shown when the box took focus, replaced after each accepted change; LostFocus puts
        /// it back into the box.
        /// </summary>
        string m_originalAddress = "";

        public ACNUniverseControl(ACNServer server, int universeId, List<string> ipAddresses)
        {
            InitializeComponent();
            m_server = server;
            m_universeId = universeId;
            DisplayedUniverseId = universeId;
            ipAddressBox.StaysOpenOnEdit = true;
            ipAddressBox.IsEditable = true;
            ipAddressBox.IsTextSearchEnabled = true;

            // Items must exist before updateFromModel selects one, and the handlers are only
            // attached after this initial fill and selection.
            setIPAddresses(ipAddresses);

            updateFromModel();
            ipAddressBox.PreviewKeyDown += new KeyEventHandler(ipAddressBox_PreviewKeyDown);
            ipAddressBox.GotFocus += new RoutedEventHandler(ipAddressBox_GotFocus);
            ipAddressBox.LostFocus += new RoutedEventHandler(ipAddressBox_LostFocus);
            ipAddressBox.SelectionChanged += new SelectionChangedEventHandler(ipAddressBox_SelectionChanged);
            ipAddressBox.TextInput += new TextCompositionEventHandler(ipAddressBox_TextInput);
        }

        /// <summary>
        /// A null address from the server is shown as the multicast item at index 0; any other
        /// address is selected by its string form.
        /// </summary>
        public void updateFromModel()
        {
            m_isUpdating = true;
            System.Net.IPAddress ipAddress = m_server.getUniverseUnicastAddress(m_universeId);
            if (ipAddress != null)
            {
                ipAddressBox.SelectedItem = ipAddress.ToString();
            }
            else
            {
                ipAddressBox.SelectedIndex = 0;
            }
            m_isUpdating = false;
        }

        public int DisplayedUniverseId
        {
            get { return m_displayedUniverseId; }
            set
            {
                if (m_displayedUniverseId == value) return;
                m_displayedUniverseId = value;
                universeIdLabel.Content = String.Format("U{0}", m_displayedUniverseId);
            }
        }

        public void setIPAddresses(List<string> addresses)
        {
            m_isUpdating = true;
            // The current text is kept so the same entry can be reselected after the list is
            // rebuilt, with the multicast label put back at index 0.
            string selected = ipAddressBox.Text;
            ipAddressBox.Items.Clear();
            ipAddressBox.Items.Add(MULTICAST_LABEL);
            foreach (var address in addresses)
            {
                ipAddressBox.Items.Add(address);
            }
            ipAddressBox.SelectedItem = selected;
            m_isUpdating = false;
        }

        void ipAddressBox_GotFocus(object sender, RoutedEventArgs e)
        {
            m_isModified = false;
            m_originalAddress = ipAddressBox.Text;
        }

        void ipAddressBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (m_isModified)
            {
                // After a successful commit m_originalAddress holds the new text, so the next line
                // shows the accepted value. If the text did not parse, the box goes back to the
                // value it had on focus.
                onChange(ipAddressBox.Text);
                ipAddressBox.Text = m_originalAddress;
                m_isModified = false;
            }
        }

        void ipAddressBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {

                onChange(ipAddressBox.Text);
            }
            m_isModified = true;
        }

        void ipAddressBox_TextInput(object sender, TextCompositionEventArgs e)
        {
            m_isModified = true;
        }

        void ipAddressBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isUpdating) return;
            onChange(ipAddressBox.SelectedItem as string);
        }

        void onChange(string text)
        {
            // Text is accepted only when it is the multicast label or parses as an IP address;
            // anything else is silently ignored. For the label, newAddress stays null and the
            // server receives null, which updateFromModel maps back to the multicast item.
            if (text == default(string)) return;
            System.Net.IPAddress newAddress = null;
            bool canProceed = false;
            if(text == MULTICAST_LABEL)
            {
                canProceed = true;
            }else if (System.Net.IPAddress.TryParse(text, out newAddress))
            {
                canProceed = true;
            }
            if(canProceed)
            {
                m_server.setUniverseUnicastAddress(m_universeId, newAddress);
                m_originalAddress = text;
                m_isModified = false;
                IPAddressChange?.Invoke(this, text, !isIPInChoices(text));
            }
        }

        bool isIPInChoices(string ip)
        {
            foreach (string str in ipAddressBox.Items)
            {
                if (str == ip) return true;
            }
            return false;
        }
    }
}
