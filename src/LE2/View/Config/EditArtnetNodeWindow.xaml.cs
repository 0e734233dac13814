/*
 * Edits a hand-entered Art-Net node in a modal dialog. The constructor copies the node's name, IP
 * and universe list into the boxes. The OK handler writes them back into that same node object,
 * and only when every entry parses, so cancelling or a rejected entry leaves the node unchanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using LE2.Model.Artnet;

namespace LE2.View.Config
{
    /// <summary>Edits a node entered by hand: its name, IP address and the universes it takes.</summary>
    public partial class EditArtnetNodeWindow : Window
    {
        private readonly ArtnetServer.ArtnetServerNode m_node;

        public EditArtnetNodeWindow(ArtnetServer.ArtnetServerNode node)
        {
            InitializeComponent();
            m_node = node;
            nameBox.Text = node.longName;
            ipBox.Text = node.ip;
            universesBox.Text = string.Join(", ", node.universes);
        }

        public System.Windows.Forms.DialogResult show()
        {
            return ShowDialog() == true ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            IPAddress ip;
            int universe = 0;
            // Commas and spaces both separate entries and empty ones are dropped: "1, 2,,3" gives
            // 1, 2 and 3, and an empty box gives an empty list.
            var universes = universesBox.Text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // One entry that is not an integer from 0 to 0x7FFF (32767) rejects the whole input;
            // universe only receives the TryParse output.
            if (!IPAddress.TryParse(ipBox.Text.Trim(), out ip) || universes.Any(u => !int.TryParse(u, out universe) || universe < 0 || universe > 0x7FFF))
            {
                MessageBox.Show(this, "Enter an IP address and port-addresses from 0 to 32767.", "ArtNET node");
                return;
            }
            m_node.longName = nameBox.Text.Trim();
            m_node.ip = ip.ToString();
            // The entries are parsed a second time here, and every one already passed the check
            // above.
            m_node.universes = universes.Select(int.Parse).ToList();
            DialogResult = true;
        }
    }
}
