/*
 * Shows an error message, with the exception's formatted text and stack trace appended when an
 * exception is given. It blocks until the user picks continue or quit: continue and any other way
 * of closing give OK, and quit gives Abort.
 */
using System;
using System.Windows;

namespace LE2.View
{
    /// <summary>
    /// Shows an unexpected error and lets the user continue or quit (show() returns Abort to quit).
    /// </summary>
    public partial class FatalErrorWindow : Window
    {
        private System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.OK;

        public FatalErrorWindow(string message, Exception exception)
        {
            InitializeComponent();
            // A null exception shows the message alone.
            messageBox.Text = exception == null ? message : message + formatException(exception);
        }

        public System.Windows.Forms.DialogResult show()
        {
            ShowDialog();
            return m_result;
        }

        /// <summary>
        /// Joins the exception text and its stack trace, both with CRLF line breaks, with one blank
        /// line between them; being static, it needs no window.
        /// </summary>
        public static string formatException(Exception e)
        {
            return LE.Model.Constants.formatException(e, "\r\n") + "\r\n\r\n" + LE.Model.Constants.formatStackTrace(e, "\r\n");
        }

        private void continueBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void quitBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.Abort;
            Close();
        }
    }
}
