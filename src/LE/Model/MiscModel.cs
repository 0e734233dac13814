/*
 * Reports a job's progress through events and can forward its state to a parent progress object,
 * so that nested steps feed one overall report. Percent, titles and warnings flow up to the
 * parent, with the child's percent mapped onto the parent's range by the offset and scale from
 * setParentTransform. Cancellation flows down, because setting Parent subscribes to the parent's
 * Cancelled event and copies its current flags. Set the transform before reporting percents so
 * that the parent receives mapped values, and assign Parent only a non-null object.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace LE.Model
{
    public class WorkProgress
    {
        public delegate void PercentChangeHandler(int percent);
        public delegate void TitleChangeHandler(string title, string subTitle);
        public delegate void EndedHandler();
        public delegate void CancelledHandler();
        public delegate void WarningHandler(string message);
        public event PercentChangeHandler PercentChange;
        public event TitleChangeHandler TitleChange;
        public event EndedHandler Ended;
        public event CancelledHandler Cancelled;
        public event WarningHandler Warning;

        WorkProgress m_parent;

        int m_percent, m_offset;

        public int Percent
        {
            get { return m_percent; }
            set
            {
                // An equal value returns early, so neither the parent nor PercentChange is
                // notified again.
                if (value == m_percent) return;
                m_percent = value;
                // The parent value is percent * scale + offset, truncated by the cast: with offset
                // 50 and scale 0.5, a child at 40 sets the parent to 70.
                if (Parent != null) Parent.Percent = (int)(m_percent * m_scale + m_offset);
                if (PercentChange != null) PercentChange(m_percent);
            }
        }

        string m_title, m_subtitle;

        public string Title
        {
            get { return m_title; }
            set
            {
                m_title = value;
                if (Parent != null) Parent.Title = m_title;
                if (TitleChange != null) TitleChange(m_title, m_subtitle);
            }
        }
        public string SubTitle
        {
            get { return m_subtitle; }
            set
            {
                m_subtitle = value;
                if (Parent != null) Parent.SubTitle = m_subtitle;
                if (TitleChange != null) TitleChange(m_title, m_subtitle);
            }
        }

        bool m_isCancelled;

        public bool IsCancelled
        {
            get
            {
                return m_isCancelled;
            }
            set
            {
                m_isCancelled = value;
                // Only a true value raises Cancelled, and each new true assignment raises it
                // again; setting false raises nothing.
                if (m_isCancelled && Cancelled != null) Cancelled();
            }
        }

        bool m_isErrorTolerant;

        public bool IsErrorTolerant
        {
            set { m_isErrorTolerant = value; }
            get { return m_isErrorTolerant; }
        }

        public void end()
        {
            if (Ended != null) Ended();
        }

        public void logWarning(string message)
        {
            if (Warning != null) Warning(message);
            // Only the object without a parent stores the message, so a parented child's Warnings
            // list stays empty and all warnings collect at the root.
            if (Parent != null) Parent.logWarning(message);
            else m_warnings.Add(message);
        }

        List<string> m_warnings = new List<string>();

        public List<string> Warnings { get { return m_warnings; } }

        public void setParentTransform(int offset, double scale)
        {
            m_offset = offset;
            m_scale = scale;
        }

        /// <summary>
        /// With the default scale 1 and offset 0, the parent receives the child's percent
        /// unchanged.
        /// </summary>
        double m_scale = 1;

        public int ParentOffset
        {
            get { return m_offset; }
            set
            {
                setParentTransform(value, ParentScale);
            }
        }

        public double ParentScale
        {
            get { return m_scale; }
            set
            {
                setParentTransform(ParentOffset, value);
            }
        }

        public WorkProgress Parent
        {
            get { return m_parent; }
            set
            {
                m_parent = value;
                // A null assignment throws here, and assigning the same parent twice adds a second
                // handler.
                m_parent.Cancelled += new CancelledHandler(m_parent_Cancelled);
                IsCancelled = m_parent.IsCancelled;
                IsErrorTolerant = m_parent.IsErrorTolerant;
            }
        }

        public void setPercent(int percent)
        {
            Percent = percent;
        }

        void m_parent_Cancelled()
        {
            IsCancelled = true;
        }

        public Exception Exception { get; set; }
    }
}
