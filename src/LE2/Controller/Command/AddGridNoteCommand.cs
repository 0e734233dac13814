/*
 * Adds a note to a grid as an undoable command. The constructor shifts the note's position,
 * execute and redo add it to the grid, and undo scrolls to it and then deletes it. A static
 * counter shared by every instance places successive new notes along a diagonal, and the pattern
 * repeats after ten notes.
 */
using LE.Model;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.Controller.Command
{
    public class AddGridNoteCommand : Command
    {
        private OverallControl m_overallControl;
        /// <summary>
        /// Shared by all instances and cycles through 0 to 9, so every tenth note gets no shift.
        /// </summary>
        private static int m_positionOffset = 0;
        private GridSimulation m_grid;    
        private GridNote m_note;

        public AddGridNoteCommand(GridSimulation grid, GridNote note, OverallControl overallControl)
        {
            m_overallControl = overallControl;
            m_grid = grid;        
            m_note = note;
            // The shift scales with the note: with Scale 1 and offset 3, X gains 30 and Y loses
            // 30.
            m_note.X = m_note.X + 10 * m_note.Scale * m_positionOffset;
            m_note.Y = m_note.Y - 10 * m_note.Scale * m_positionOffset;
            m_positionOffset = (m_positionOffset + 1) % 10;
        }

        public bool execute()
        {
            m_grid.addNote(m_note);      
            return true;
        }

        public void undo()
        {
            // The scroll happens while the note is still on the grid, before it is removed.
            m_overallControl.scrollToNote(m_note, false);       
            m_grid.deleteNote(m_note);           
        }

        public void redo()
        {
            // Notes are made visible so the re-added note can be seen when scrolled to.
            m_grid.IsNotesVisible = true;
            m_grid.addNote(m_note);
            m_overallControl.scrollToNote(m_note, false);            
        }

        public string Name { get { return "Note added"; } }    
    }
}
