/*
 * Dialog around a media selector control. Its properties pass straight through to the selector,
 * and either OK or a double-click on a media closes it with a true result. Focus goes to the
 * selector once the window is loaded.
 */
using System.Windows;
using LE2.Model.Media;

namespace LE2.View.Media
{
    /// <summary>Picks a media slot (and which of its components, hue, saturation or intensity) in a dialog.</summary>
    public partial class MediaSelectorWindow : Window
    {
        public MediaSelectorWindow(MediaManager manager)
        {
            InitializeComponent();
            selector.init(manager);
            selector.MediaDoubleClick += () => DialogResult = true;
            Loaded += (s, e) => selector.setFocus();
        }

        /// <summary>
        /// Hides Window.Title so that a title set here appears both in the selector and in the
        /// window's caption. Reading it returns the selector's title.
        /// </summary>
        public new string Title
        {
            get { return selector.Title; }
            set { selector.Title = value; base.Title = value; }
        }

        public bool ShowComponents
        {
            set { selector.ShowComponents = value; }
        }

        public int SelectedSlotId
        {
            get { return selector.SelectedSlotId; }
            set { selector.SelectedSlotId = value; }
        }

        public MediaSlotOutput.OutputType SelectedOutputType
        {
            get { return selector.SelectedOutputType; }
            set { selector.SelectedOutputType = value; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
