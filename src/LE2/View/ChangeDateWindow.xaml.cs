/*
 * Shows a calendar set to the given date and returns the chosen date, or the displayed one if
 * nothing is selected.
 */
using System;
using System.Windows;

namespace LE2.View
{
    /// <summary>Picks a date; ShowDialog() is true when confirmed.</summary>
    public partial class ChangeDateWindow : Window
    {
        public ChangeDateWindow(DateTime date)
        {
            InitializeComponent();
            calendar.SelectedDate = date;
            calendar.DisplayDate = date;
        }

        public DateTime SelectedDate
        {
            // The selection can be cleared in the calendar, so the date on display is used as a
            // fallback.
            get { return calendar.SelectedDate ?? calendar.DisplayDate; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
