using System;
using System.Windows;

namespace LE2.View
{
    /// <summary>A log window: the monitors (OSC in, OSC out) add each message as it comes, from any thread.</summary>
    public partial class MessageWindow : Window
    {
        /// <summary>Older lines are dropped beyond this count.</summary>
        private const int MAX_MESSAGES = 1000;

        public MessageWindow()
        {
            InitializeComponent();
        }

        public void addMessage(string message)
        {
            // Calls from other threads are queued to the UI thread.
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => addMessage(message)));
                return;
            }
            messageList.Items.Add(message);
            // The oldest lines are removed first, so only the last MAX_MESSAGES remain.
            while (messageList.Items.Count > MAX_MESSAGES)
            {
                messageList.Items.RemoveAt(0);
            }
            messageList.ScrollIntoView(message);
        }

        private void clearBtn_Click(object sender, RoutedEventArgs e)
        {
            messageList.Items.Clear();
        }
    }
}
