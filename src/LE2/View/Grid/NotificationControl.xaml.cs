/*
 * Shows application events one at a time as a fading panel with a title, joined details and an
 * info or warning icon. Events set through Event are marshalled to the dispatcher. If an event is
 * already on screen, new ones are pushed on a stack and shown latest first as each is dismissed.
 * Info events hide themselves when a timer ticks, while warnings stay until the hide button is
 * pressed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using LE.Model.EventHandling;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for NotificationControl.xaml
    /// </summary>
    public partial class NotificationControl : UserControl
    {
        /// <summary>
        /// The event now on screen; null means the panel is free and the next event is shown at
        /// once.
        /// </summary>
        ApplicationEventDesc m_event = null;

        Stack<ApplicationEventDesc> m_events = new Stack<ApplicationEventDesc>();

        System.Windows.Forms.Timer m_hideTimer = new System.Windows.Forms.Timer();

        public NotificationControl()
        {
            InitializeComponent();
            hideBtn.Click += new RoutedEventHandler(hideBtn_Click);

            // addEvent overwrites this before the timer is ever started.
            m_hideTimer.Interval = 4000;
            m_hideTimer.Tick += new EventHandler(m_hideTimer_Tick);

            Visibility = Visibility.Hidden;
        }

        public ApplicationEventDesc Event
        {
            get
            {
                return m_event;
            }
            set
            {
                // The call is queued on the dispatcher, so the setter may be called from any
                // thread; the getter returns the old event until the queued call runs.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new System.Threading.ThreadStart(() =>
                    {
                        addEvent(value);
                    }));
            }

        }
        private void addEvent(ApplicationEventDesc e)
        {
            if (m_event != null)
            {
                // While events are waiting, the interval is set to 1 second.
                m_hideTimer.Interval = 1000;
                m_events.Push(e);
                return;
            }

            // An event arriving at a free panel sets the interval to 3 seconds.
            m_hideTimer.Interval = 3000;


            m_event = e;

            updateEvent();
        }

        private void updateEvent()
        {
            title.Text = Event.Title;

            String description = "";
            // Empty details are skipped, and each other detail ends with a period and a space,
            // e.g. "Saved" and "Done." give "Saved. Done. ".
            foreach (String s in Event.Details)
            {
                if (s.Length > 0)
                {
                    if (!s.EndsWith("."))
                    {
                        description += s + ".";
                    }
                    else
                    {
                        description += s;
                    }
                    description += " ";
                }
            }



            this.description.Text = description;

            warningImg.Visibility = Visibility.Hidden;
            infoImg.Visibility = Visibility.Hidden;

            // Only info events start the auto-hide timer; any other level stops it and waits for
            // the hide button.
            if (Event.Level == ApplicationEventDesc.EventLevel.Info)
            {
                infoImg.Visibility = Visibility.Visible;
                m_hideTimer.Start();
            }
            else
            {
                m_hideTimer.Stop();
                warningImg.Visibility = Visibility.Visible;
            }

            show(true);
        }

        void hideBtn_Click(object sender, RoutedEventArgs e)
        {
            show(false);
        }
        private void m_hideTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so it fires once per event; updateEvent restarts it for the
            // next info event.
            m_hideTimer.Stop();

            show(false);
        }

        private void show(bool visible)
        {
            if (visible == false)
            {
                // Dismissing while events are waiting shows the next one instead of hiding the
                // panel.
                if (m_events.Count > 0)
                {
                    m_event = m_events.Pop();
                    updateEvent();
                    return;
                }
                m_event = null;
            }

            double opacity = 0;

            int duration = 350;
            // Fades in to 0.93 over 200 ms or out to 0 over 350 ms; the panel is made visible
            // before the fade-in starts.
            if (visible)
            {
                duration = 200;
                opacity = 0.93;

                this.Visibility = Visibility.Visible;
            }

            System.Windows.Media.Animation.DoubleAnimation anim = new System.Windows.Media.Animation.DoubleAnimation(opacity, new Duration(new TimeSpan(0, 0, 0, 0, duration)));
            anim.Completed += new EventHandler(anim_Completed);

            this.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void anim_Completed(object sender, EventArgs e)
        {

            // Only a completed fade-out hides the panel, so a finished fade-in leaves it visible.
            if (this.Opacity == 0)
            {
                this.Visibility = Visibility.Hidden;
            }
        }
    }
}
