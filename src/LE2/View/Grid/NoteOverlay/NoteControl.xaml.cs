using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid.NoteOverlay
{
    /// <summary>A note on a grid: drag its top bar to move it, type in it, x deletes it.</summary>
    public partial class NoteControl : UserControl
    {
        public NoteControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is not a NoteViewModel, which is why every handler below calls
        /// it with ?.
        /// </summary>
        private NoteViewModel ViewModel { get { return DataContext as NoteViewModel; } }

        /// <summary>Puts the caret in the note's text.</summary>
        public void edit()
        {
            textBox.Focus();
            textBox.SelectAll();
        }

        private void moveHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the press does not bubble on to the elements behind the note; the
            // overlay then captures the mouse for the drag.
            e.Handled = true;
            ViewModel?.startMove();
        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.requestDelete();
        }

        private void textBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the text commits any typing as one undoable edit and also ends a drag in
            // progress.
            ViewModel?.onLostFocus();
        }
    }
}
