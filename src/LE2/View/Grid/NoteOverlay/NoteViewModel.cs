/*
 * Wraps one grid note for its on-screen control. X, Y and Text read and write the note directly,
 * and the note's change events are relayed as PropertyChanged so bindings follow changes made
 * anywhere. Text edits are grouped: the first Text write after a focus loss creates an edit
 * command, and onLostFocus snapshots it and hands it to the command keeper, so a whole typing
 * session becomes one undo step. Move and delete requests are only raised as events for the owner
 * to handle. onDeleted must be called when the note goes away, to unsubscribe from it.
 */
using System;
using System.ComponentModel;
using LE2.Controller.Command;
using LE2.Model.Grid;

namespace LE2.View.Grid.NoteOverlay
{
    /// <summary>A note of a grid as its NoteControl shows it: position, text (edited undoably), move and delete requests.</summary>
    public class NoteViewModel : INotifyPropertyChanged
    {
        private readonly GridSimulation m_simulation;
        private readonly GridNote m_note;
        private readonly OverallControl m_overallControl;
        private double m_buttonScale = 1.0;
        private EditGridNoteCommand m_editCommand;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler StartMove;
        public event EventHandler RequestDelete;
        public event EventHandler LostFocus;

        public NoteViewModel(GridSimulation simulation, GridNote note, OverallControl overallControl)
        {
            m_simulation = simulation;
            m_note = note;
            m_overallControl = overallControl;
            note.XChanged += note_XChanged;
            note.YChanged += note_YChanged;
            note.TextChanged += note_TextChanged;
        }

        public GridNote Model { get { return m_note; } }

        public double X
        {
            get { return m_note.X; }
            set { m_note.X = value; }
        }

        public double Y
        {
            get { return m_note.Y; }
            set { m_note.Y = value; }
        }

        public string Text
        {
            get { return m_note.Text; }
            set
            {
                // The command is created only on the first write since the last focus loss, and
                // later writes reuse it. It is built before the note changes, while the note still
                // holds the text from before the edit.
                if (m_editCommand == null) m_editCommand = new EditGridNoteCommand(m_simulation, m_note, m_overallControl);
                m_note.Text = value;
            }
        }

        /// <summary>Scale of the note's buttons, against the zoom of the grid view.</summary>
        public double ButtonScale
        {
            get { return m_buttonScale; }
            set
            {
                m_buttonScale = value;
                notify(nameof(ButtonScale));
            }
        }

        public void startMove() { StartMove?.Invoke(this, EventArgs.Empty); }
        public void requestDelete() { RequestDelete?.Invoke(this, EventArgs.Empty); }

        /// <summary>The note lost the focus: a text edit becomes one undoable command.</summary>
        public void onLostFocus()
        {
            // Null when Text was not written since the last focus loss, so a focus change without
            // typing adds no command. Resetting it to null after executing starts a new edit
            // session.
            if (m_editCommand != null)
            {
                m_editCommand.takeSnapshot();
                CommandKeeper.execute(m_editCommand);
                m_editCommand = null;
            }
            LostFocus?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes this view model from the note's events. Without it, a deleted note's changes
        /// would keep raising PropertyChanged here.
        /// </summary>
        public void onDeleted()
        {
            m_note.XChanged -= note_XChanged;
            m_note.YChanged -= note_YChanged;
            m_note.TextChanged -= note_TextChanged;
        }

        /// <summary>
        /// Each handler ignores the new value and only names the property, since the getters read
        /// the note again.
        /// </summary>
        private void note_XChanged(object sender, double e) { notify(nameof(X)); }
        private void note_YChanged(object sender, double e) { notify(nameof(Y)); }
        private void note_TextChanged(object sender, string e) { notify(nameof(Text)); }

        private void notify(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
