/*
 * Shows one universe row: a label with its displayed number and an editable combo whose first
 * entry is the broadcast label, followed by the known addresses. Text is committed when Return is
 * pressed, when focus is lost after typing, or when an entry is picked from the list. onChange
 * accepts only the broadcast label or a parseable IP address. It writes the result to the server
 * and raises IPAddressChange, reporting whether the text was missing from the current choices.
 * m_isUpdating makes SelectionChanged ignore selections set by code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LE.Model;
using LE.View;
using LE2.Model.KiNet;
using System.Net;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for KiNetV1UniverseControl.xaml
    /// </summary>
    public partial class KiNetV1UniverseControl : UserControl
    {
        KiNetV1Server m_server;
        int m_universeId;

        /// <summary>
        /// The items are filled before updateFromModel so the configured address can be selected.
        /// The event handlers are attached last, so this initial selection is not written back to
        /// the server.
        /// </summary>
        public KiNetV1UniverseControl(KiNetV1Server server, int universeId, List<string> ipAddresses)
        {
            InitializeComponent();

            m_server = server;
            m_universeId = universeId;
            DisplayedUniverseId = universeId;

            ipAddressBox.StaysOpenOnEdit = true;
            ipAddressBox.IsEditable = true;
            ipAddressBox.IsTextSearchEnabled = true;
            setIPAddresses(ipAddresses);
            updateFromModel();

            ipAddressBox.PreviewKeyDown += ipAddressBox_PreviewKeyDown;
            ipAddressBox.GotFocus += ipAddressBox_GotFocus;
            ipAddressBox.LostFocus += ipAddressBox_LostFocus;
            ipAddressBox.SelectionChanged += ipAddressBox_SelectionChanged;
            ipAddressBox.TextInput += ipAddressBox_TextInput;
        }


        /// <summary>
        /// A null address from the server means broadcast, which is index 0 because setIPAddresses
        /// always puts the broadcast label first.
        /// </summary>
        public void updateFromModel()
        {
            m_isUpdating = true;
            IPAddress address;
            m_server.getUniverseConfig(m_universeId, out address);
            if (address != null)
                ipAddressBox.SelectedItem = address.ToString();
            else
                ipAddressBox.SelectedIndex = 0;
            m_isUpdating = false;
        }

        /// <summary>
        /// Starting at -1 lets the first assignment in the constructor pass the equality guard and
        /// set the label, even for universe 0.
        /// </summary>
        int m_displayedUniverseId = -1;

        /// <summary>
        /// Setting the value 5 shows "U5".
        /// </summary>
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
                universeIdLabel.Text = String.Format("U{0}",m_displayedUniverseId);
            }
        }

        /// <summary>
        /// isNew is true when the committed text was not among the combo's items at the moment of
        /// commit.
        /// </summary>
        public delegate void IPAddressChangeHandler(KiNetV1UniverseControl control, string newAddress, bool isNew);
        public event IPAddressChangeHandler IPAddressChange;

        /// <summary>
        /// The items are rebuilt with the broadcast label first, and the previous text is then
        /// re-selected by value. m_isUpdating is set for the whole rebuild so the resulting
        /// selection changes are not committed.
        /// </summary>
        public void setIPAddresses(List<string> addresses)
        {
            m_isUpdating = true;
            string prevValue = ipAddressBox.Text;
            ipAddressBox.Items.Clear();
            ipAddressBox.Items.Add(BROADCAST_LABEL);
            foreach (string address in addresses)
            {
                ipAddressBox.Items.Add(address);
            }
            ipAddressBox.SelectedItem = prevValue;
            m_isUpdating = false;
        }

        /// <summary>
        /// m_isModified is set by key presses and text input. It is cleared when focus arrives and
        /// after a successful commit. m_isUpdating marks selections made by code.
        /// </summary>
        bool m_isModified;
        bool m_isUpdating;
        private string BROADCAST_LABEL = "Broadcast";

        string m_originalAddress = "";

        void ipAddressBox_GotFocus(object sender, RoutedEventArgs e)
        {
            m_isModified = false;
            m_originalAddress = ipAddressBox.Text;
        }

        void ipAddressBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (m_isModified)
            {
                onChange(ipAddressBox.Text);
                ipAddressBox.Text = m_originalAddress;
                m_isModified = false;
            }
        }

        /// <summary>
        /// Return commits the typed text, and every key press marks the box as modified.
        /// </summary>
        void ipAddressBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
                onChange(ipAddressBox.Text);
            m_isModified = true;
        }

        void ipAddressBox_TextInput(object sender, TextCompositionEventArgs e)
        {
            m_isModified = true;
        }

        /// <summary>
        /// Picking an entry from the list commits it at once, unless the selection was made by
        /// code.
        /// </summary>
        void ipAddressBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isUpdating)
                return;
            onChange(ipAddressBox.SelectedItem as string);
        }

        /// <summary>
        /// Null or unparseable text changes nothing and raises no event. The broadcast label is
        /// stored on the server as a null address.
        /// </summary>
        void onChange(string text)
        {
            IPAddress selectedAddress = null;

            if (text != null)
            {
                bool outputNewValue = false;
                if (text == BROADCAST_LABEL)
                {
                    outputNewValue = true;
                }
                else if (IPAddress.TryParse(text, out selectedAddress))
                {
                    outputNewValue = true;
                }

                if (outputNewValue)
                {
                    m_server.setUniverseConfig(m_universeId, selectedAddress);
                    m_originalAddress = text;
                    m_isModified = false;
                    if (IPAddressChange != null)
                        IPAddressChange(this, text, !isIPInChoices(text));
                }
            }
        }

        /// <summary>
        /// Compares the text exactly against each item, casting every item to string.
        /// </summary>
        private bool isIPInChoices(string ip)
        {
            foreach (var item in ipAddressBox.Items)
            {
                if ((string)item == ip)
                    return true;
            }
            return false;
        }
    }
}
