/*
 * Records an edit to a grid note by saving the note to XML before and after the change. The
 * constructor captures the original state. takeSnapshot must run after the edit and before
 * execute. execute reports a change only when the two XML texts differ, and undo and redo load the
 * matching snapshot back into the note and scroll to it.
 */
using LE.Model;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using System.Xml;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.Controller.Command
{
    public class EditGridNoteCommand : Command
    {
        private OverallControl m_overallControl;
        private XmlNode m_originalXml;
        private XmlNode m_modifiedXml;
        private GridSimulation m_grid;
        private GridNote m_note;

        public EditGridNoteCommand(GridSimulation grid, GridNote note, OverallControl overallControl)
        {
            m_overallControl = overallControl;
            m_grid = grid;        
            m_note = note;
            // Each snapshot gets its own document, rooted at a fresh root element.
            XmlNode root = new XmlDocument().createChild("root");
            note.save(root);
            m_originalXml = root;
        }

        public void takeSnapshot()
        {
            XmlNode root = new XmlDocument().createChild("root");
            m_note.save(root);
            m_modifiedXml = root;
        }

        public bool execute()
        {
            // Needs takeSnapshot to have run first, otherwise m_modifiedXml is null. An edit that
            // puts every value back to its start counts as no change.
            return m_modifiedXml.OuterXml != m_originalXml.OuterXml;
        }

        public void undo()
        {
            // Notes are made visible so the restored note can be seen when scrolled to.
            m_grid.IsNotesVisible = true;
            m_note.load(m_originalXml);          
            m_overallControl.scrollToNote(m_note, false);
        }

        public void redo()
        {
            m_grid.IsNotesVisible = true;
            m_note.load(m_modifiedXml);          
            m_overallControl.scrollToNote(m_note, false);
        }

        public string Name { get { return "Note modified"; } }
    }
}
