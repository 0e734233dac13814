/*
 * Shows the assigned grid group's name in a text box and hands the group to a child sliders
 * control. init must run before Group is assigned, because the setter passes the stored overall
 * control to sliders.init.
 */
using LE.Model;
using System.Windows;
using System.Windows.Controls;
using LE2.Model.Grid;
using System.Windows.Markup;

namespace LE2.View.Grid.GridList
{
    /// <summary>
    /// Logique d'interaction pour GroupConfigControl.xaml
    /// </summary>
    public partial class GroupConfigControl : UserControl
    {
        private OverallControl m_overallControl;
        private GridGroup m_group;

        public GroupConfigControl()
        {
            InitializeComponent();
        }

        public void init(OverallControl control)
        {
            m_overallControl = control;
        }

        public GridGroup Group
        {
            get { return m_group; }
            set
            {
                // Detach from the previous group so its later renames no longer overwrite this
                // box.
                if (null != m_group)
                {
                    m_group.NameChanged -= m_group_NameChanged;
                }
                m_group = value;
                if (null != m_group)
                {
                    m_group.NameChanged += m_group_NameChanged;
                    // Call the handler directly so the box shows the current name immediately, not
                    // only after a rename. Setting null leaves the box and sliders unchanged.
                    m_group_NameChanged(m_group, m_group.Name);
                    sliders.init(m_overallControl, m_group);
                }
            }
        }

        public void selectSliderByFormula(BaseFormula formula)
        {
            sliders.selectSliderByFormula(formula);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void m_group_NameChanged(ActivableItem group, string name)
        {
            selectedItemBox.Text = name;
        }

    }
}
