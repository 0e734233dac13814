/*
 * Shows an on/off indicator by making one of two borders visible and hiding the other. The tooltip
 * is the index, if any, followed by the text for the current state.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for ActiveStatusControl.xaml
    /// </summary>
    public partial class ActiveStatusControl : UserControl
    {
        int m_index = -1;
        /// <summary>
        /// Starts true so that the constructors' IsActive = false passes the equality check and
        /// actually applies the inactive look and tooltip.
        /// </summary>
        bool m_isActive = true;

        string m_activeText;
        string m_desactiveText;
        public ActiveStatusControl()
        {
            InitializeComponent();
            IsActive = false;
            indexBox.Text = "";
        }

        public ActiveStatusControl(int index, string activeText, string desactiveText)
        {
            InitializeComponent();

            m_activeText = activeText;
            m_desactiveText = desactiveText;
            Index = index;
            IsActive = false;
        }

        /// <summary>
        /// Setting either text refreshes the tooltip at once, even when the state does not change.
        /// </summary>
        public string ActiveText 
        {
            get { return m_activeText; }
            set
            {
                m_activeText = value;
                updateIsActive();
            }
        }

        public string DesactiveText 
        {
            get { return m_desactiveText; }
            set
            {
                m_desactiveText = value;
                updateIsActive();
            }
        }
        
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                if (value == IsActive) return;
                m_isActive = value;
                updateIsActive();
            }
        }

        void updateIsActive()
        {
            if(m_isActive)
            {
                connectedBorder.Visibility = Visibility.Visible;
                notConnectedBorder.Visibility = Visibility.Hidden;
                // When set, the index forms the first tooltip line: index 3 with active text
                // "Receiving." gives "3\rReceiving.".
                ToolTip = (indexBox.Text != "" ? indexBox.Text + "\r" : "") + m_activeText;
            }else
            {
                connectedBorder.Visibility = Visibility.Hidden;
                notConnectedBorder.Visibility = Visibility.Visible;
                ToolTip = (indexBox.Text != "" ? indexBox.Text + "\r" : "") + m_desactiveText;
            }
        }

        public int Index
        {
            get { return m_index; }
            set
            {
                if (m_index == value) return;
                m_index = value;
                // An index of -1 blanks the box; updateIsActive then rebuilds the tooltip because
                // it reads indexBox.Text.
                if (m_index != -1) indexBox.Text = m_index.ToString();
                else indexBox.Text = "";
                updateIsActive();
            }
        }
    }
}
