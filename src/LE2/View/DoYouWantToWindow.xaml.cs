using System.Windows;

namespace LE2.View
{
    /// <summary>Asks a yes/no question with the given button texts; show() gives Yes or No (No when closed).</summary>
    public partial class DoYouWantToWindow : Window
    {
        /// <summary>
        /// No is the default, so closing the window any other way also gives No. The no button only
        /// closes the window.
        /// </summary>
        private System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.No;

        public DoYouWantToWindow(string question, string yes, string no)
        {
            InitializeComponent();
            questionBox.Text = question;
            yesBtn.Content = yes;
            noBtn.Content = no;
        }

        /// <summary>Shows the window's border (title bar), hidden by default.</summary>
        public bool ShowBorder
        {
            // Setter only: true shows a normal single border, false shows none.
            set { WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None; }
        }

        /// <summary>
        /// Blocks until the window closes.
        /// </summary>
        public System.Windows.Forms.DialogResult show()
        {
            ShowDialog();
            return m_result;
        }

        private void yesBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.Yes;
            Close();
        }

        private void noBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
