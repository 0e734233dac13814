/*
 * WPF tooltip control whose Title and Details properties read and write the XAML elements title
 * and details.
 */
using System.Windows.Controls;

namespace LE2.View.Console
{
    /// <summary>
    /// Logique d'interaction pour ModuleStatusToolTipControl.xaml
    /// </summary>
    public partial class ModuleStatusToolTipControl : UserControl
    {
        public ModuleStatusToolTipControl()
        {
            // Creates the title and details elements, so the properties only work after this call.
            this.InitializeComponent();
        }

        public string Title
        {
            // Returns null when Content holds something other than a string.
            get => this.title.Content as string;
            set => this.title.Content = value;
        }

        public string Details
        {
            get => this.details.Text;
            set => this.details.Text = value;
        }
    }
}
