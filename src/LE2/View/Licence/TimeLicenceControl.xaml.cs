/*
 * Shows one time-limited licence as a card: description with status and channel limit, the
 * created, from and to dates, an optional button to change the start date, and in-use or
 * not-in-use borders. update fills every field from the licence. It runs at construction, on the
 * licence's InUseChange event, and after a start date change. release removes the event handler
 * and must be called before the control is dropped, or the licence keeps a reference to it. Mouse
 * enter and leave play the HoverOn and HoverOff storyboards.
 */
using LE2.Model.Licence;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace LE2.View.Licence
{
    public partial class TimeLicenceControl : UserControl
    {
        TimeLicence m_licence;

        public TimeLicenceControl(TimeLicence licence)
        {
            InitializeComponent();
            m_licence = licence;
            m_licence.InUseChange += licence_InUseChange;
            changeFromBtn.Click += changeFromBtn_Click;

            update();
        }

        public void release()
        {
            m_licence.InUseChange -= licence_InUseChange;
        }

        void update()
        {
            string status = m_licence.Description + " " + m_licence.Status;
            // int.MaxValue stands for no channel limit, so the suffix is added only for a real
            // cap.
            if (m_licence.MaxChannels != int.MaxValue)
                status += ". Max " + m_licence.MaxChannels.ToString() + " channels.";

            descriptionBox.Text = status;
            descriptionBox.ToolTip = status;
            createdAtBox.Content = m_licence.CreatedAt.ToLongDateString();
            fromAtBox.Content = m_licence.From.ToLongDateString();
            // A permanent licence has no meaningful end date, so a fixed text replaces To.
            if (m_licence.IsPermanent)
                toAtBox.Content = "Your computer's death";
            else
                toAtBox.Content = m_licence.To.ToLongDateString();

            // Hidden keeps the button's layout space, so the date row does not shift when it
            // disappears.
            if (m_licence.CanChangeFrom)
                changeFromBtn.Visibility = Visibility.Visible;
            else
                changeFromBtn.Visibility = Visibility.Hidden;

            if (m_licence.IsInUse)
            {
                notInUseBorder.Visibility = Visibility.Collapsed;
                inUseBorder.Visibility = Visibility.Visible;
            }
            else
            {
                inUseBorder.Visibility = Visibility.Collapsed;
                notInUseBorder.Visibility = Visibility.Visible;
            }
        }

        void licence_InUseChange(Model.Licence.Licence licence)
        {
            update();
        }

        /// <summary>
        /// Today and past dates need a Yes confirmation before they are applied. A future date is
        /// applied without asking. Comparing the .Date parts ignores the time of day.
        /// </summary>
        private void changeFromBtn_Click(object sender, RoutedEventArgs e)
        {
            ChangeDateWindow win = new ChangeDateWindow(m_licence.From);
            // Cancel gives false, so nothing changes.
            if (!win.ShowDialog().Value)
                return;

            if (win.SelectedDate.Date == DateTime.Today)
            {
                if (new DoYouWantToWindow("Use the licence today? You'll not be able to change it back.", "Yes", "No") { ShowBorder = true }.show() != System.Windows.Forms.DialogResult.Yes)
                    return;
            }
            else if (DateTime.Compare(win.SelectedDate.Date, DateTime.Today) < 0)
            {
                if (new DoYouWantToWindow("Use the licence in the PAST? You'll not be able to change it back.", "Yes", "No") { ShowBorder = true }.show() != System.Windows.Forms.DialogResult.Yes)
                    return;
            }

            // The full SelectedDate is stored, not only its date part used in the checks above.
            m_licence.From = win.SelectedDate;

            update();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            BeginStoryboard((Storyboard)FindResource("HoverOn"));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BeginStoryboard((Storyboard)FindResource("HoverOff"));
        }
    }
}
