/*
 * Mirrors a WorkProgress in a window. The constructor copies its current title, subtitle and
 * percent, then subscribes to its change and end events. Those events may come from the worker
 * thread, so each update goes to the UI thread through BeginInvoke. Cancel and closing only set
 * IsCancelled, and the window stays open until Ended arrives.
 */
using System;
using System.ComponentModel;
using System.Windows;
using LE.Model;

namespace LE2.View
{
    /// <summary>
    /// Shows the progress of a long job run on another thread; closes when the job ends, Cancel asks it to stop.
    /// </summary>
    public partial class WorkProgressForm : Window
    {
        private readonly WorkProgress m_progress;
        private bool m_ended;

        public WorkProgressForm(WorkProgress progress)
        {
            InitializeComponent();
            m_progress = progress;
            titleBox.Text = progress.Title;
            subTitleBox.Text = progress.SubTitle;
            progressBar.Value = progress.Percent;
            progress.PercentChange += percent => Dispatcher.BeginInvoke(new Action(() => progressBar.Value = percent));
            progress.TitleChange += (title, subTitle) => Dispatcher.BeginInvoke(new Action(() =>
            {
                titleBox.Text = title;
                subTitleBox.Text = subTitle;
            }));
            progress.Ended += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                m_ended = true;
                Close();
            }));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            m_progress.IsCancelled = true;
            cancelBtn.IsEnabled = false;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // While the job runs, closing is refused and the job is asked to stop instead. Ended
            // sets m_ended before it calls Close, so that Close goes through.
            if (m_ended) return;
            m_progress.IsCancelled = true;
            e.Cancel = true;
        }
    }
}
