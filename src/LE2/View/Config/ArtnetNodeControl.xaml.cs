/*
 * Displays one Art-Net node as a row inside ArtnetConfigControl and forwards its edit and remove
 * buttons to that control, which makes the manager calls. updateFromNode copies the node's name,
 * IP, formatted inputs and detection kind into the text boxes; the parent calls it again after an
 * edit. Mouse enter and leave start the HoverOn and HoverOff storyboards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LE2.Model.Artnet;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for ArtnetNodeControl.xaml
    /// </summary>
    public partial class ArtnetNodeControl : UserControl
    {
        ArtnetServer.ArtnetServerNode m_node;
        ArtnetConfigControl m_configControl;

        public ArtnetNodeControl(ArtnetServer.ArtnetServerNode node, ArtnetConfigControl configControl)
        {
            InitializeComponent();
            m_node = node;
            m_configControl = configControl;
            editBtn.Click += EditBtn_Click;
            removeBtn.Click += RemoveBtn_Click;
            updateFromNode();
        }

        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            m_configControl.removeNode(this);
        }

        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            m_configControl.editNode(this);
        }

        public ArtnetServer.ArtnetServerNode Node
        {
            get { return m_node; }
        }

        public void updateFromNode()
        {
            nameBox.Text = m_node.longName;
            ipBox.Text = m_node.ip;
            inputBox.Text = m_node.formatInputString();
            // The edit and remove buttons are shown for auto-detected nodes as well as manual
            // entries.
            manualButtons.Visibility = Visibility.Visible;
            if (m_node.isAManualEntry) detectionBox.Text = "Manual entry";
            else detectionBox.Text = "Auto detected";
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // FindResource throws if the storyboard key cannot be resolved.
            BeginStoryboard((Storyboard)FindResource("HoverOn"));
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BeginStoryboard((Storyboard)FindResource("HoverOff"));
        }
    }
}
