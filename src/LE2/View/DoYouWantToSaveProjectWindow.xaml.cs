/*
 * Asks modally whether to save and returns the choice held in m_result. The Yes and No buttons set
 * it and close the window, and any other way of closing leaves the initial Cancel.
 */
using System.Windows;

namespace LE2.View
{
    /// <summary>Asks whether to save the modified project: show() gives Yes, No or Cancel.</summary>
    public partial class DoYouWantToSaveProjectWindow : Window
    {
        private System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.Cancel;

        public DoYouWantToSaveProjectWindow()
        {
            InitializeComponent();
        }

        public System.Windows.Forms.DialogResult show()
        {
            // ShowDialog blocks until a button handler or the user closes the window, and its own
            // return value is ignored.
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
            m_result = System.Windows.Forms.DialogResult.No;
            Close();
        }
    }
}
