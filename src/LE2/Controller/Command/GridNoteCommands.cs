/*
 * Deletes a note from a grid as an undoable command. undo makes notes visible, re-adds the same
 * note object and scrolls to it. redo scrolls to the note before deleting it again.
 */
using LE.Model;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.Controller.Command
{
    public class DeleteGridNoteCommand : Command
    {
        private OverallControl m_overallControl;
        private GridSimulation m_grid;
        private GridNote m_note;

        public DeleteGridNoteCommand(GridSimulation grid, GridNote note, OverallControl overallControl)
        {
            m_overallControl = overallControl;
            m_grid = grid;
            m_note = note;
        }

        public bool execute()
        {
            m_grid.deleteNote(m_note);
            return true;
        }

        public void undo()
        {
            // Notes are made visible so the restored note shows when scrolled to.
            m_grid.IsNotesVisible = true;
            m_grid.addNote(m_note);
            m_overallControl.scrollToNote(m_note, false);
        }

        public void redo()
        {
            // The scroll happens first, while the note is still on the grid.
            m_overallControl.scrollToNote(m_note, false);
            m_grid.deleteNote(m_note);
        }

        public string Name { get { return "Note deleted"; } }
    }
}
