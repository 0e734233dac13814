/*
 * Displays one subsystem indicator: a label, one of three status images, and a tooltip control.
 * StatusText fills both the label and the tooltip title, and ToolTipText fills the tooltip
 * details. Status shows the green, yellow or red image for ok, warning or error. The indicator
 * starts collapsed with status ok.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LE.Model;
using LE.View;
using LE2.View.Grid.GridList;

namespace LE2.View.Console
{
    /// <summary>
    /// Interaction logic for ModuleStatusControl.xaml
    /// </summary>
    public partial class ModuleStatusControl : UserControl
    {
        public enum EStatus
        {
            ok,
            warning,
            error
        }

        /// <summary>
        /// A single tooltip instance that is kept for the control's whole life, so that its title
        /// and details can be updated in place.
        /// </summary>
        ModuleStatusToolTipControl m_toolTip;

        public ModuleStatusControl()
        {
            InitializeComponent();

            m_toolTip = new ModuleStatusToolTipControl();

            // Collapsed, so a hidden indicator takes no room in the layout.
            Visible = false;

            // Must be after InitializeComponent so that the images exist,
            // and at the end of constructor to ensure all components are
            // properly fed with the correct status.
            Status = EStatus.ok;
            ToolTip = m_toolTip;
            ViewConstants.configureInstantValueToolTip(this);
        }

        /// <summary>
        /// false maps to Collapsed rather than Hidden, so neighbouring indicators close the gap.
        /// </summary>
        public bool Visible
        {
            get
            {
                return Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    Visibility = Visibility.Visible;
                }
                else
                {
                    Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Starts as error so that assigning ok in the constructor passes the equality guard and
        /// actually sets the images.
        /// </summary>
        EStatus m_status = EStatus.error;

        public EStatus Status
        {
            get
            {
                return m_status;
            }
            // All three images are collapsed, then only the one matching the new status is shown.
            // Assigning the current value does nothing.
            set
            {
                if (m_status == value)
                    return;
                m_status = value;
                redImage.Visibility = Visibility.Collapsed;
                yellowImage.Visibility = Visibility.Collapsed;
                greenImage.Visibility = Visibility.Collapsed;
                switch (m_status)
                {
                    case EStatus.ok: greenImage.Visibility = Visibility.Visible; break;
                    case EStatus.warning: yellowImage.Visibility = Visibility.Visible; break;
                    case EStatus.error: redImage.Visibility = Visibility.Visible; break;
                }
            }
        }

        /// <summary>
        /// The label and the tooltip title always hold the same text.
        /// </summary>
        public string StatusText
        {
            get
            {
                return label.Text;
            }
            set
            {
                label.Text = value;
                m_toolTip.Title = value;
            }
        }

        public string ToolTipText
        {
            get
            {
                return m_toolTip.Details;
            }
            set
            {
                m_toolTip.Details = value;
            }
        }
    }
}
