/*
 * Renames a color palette entry as an undoable command, keeping the previous name so undo can
 * restore it and redo can reapply the new one.
 */
using LE2.Model.ColorPalette;

namespace LE2.Controller.Command
{
    public class RenameSuperColorCommand : Command
    {
        private string m_name, m_oldName;
        private SuperColor m_color;

        public RenameSuperColorCommand(SuperColor color, string name)
        {
            m_color = color;
            m_name = name;
        }

        public bool execute()
        {
            // When the name is unchanged, nothing is recorded and execute returns false.
            if (m_name == m_color.Name)
                return false;

            m_oldName = m_color.Name;
            m_color.Name = m_name;
            return true;
        }

        public void undo()
        {
            m_color.Name = m_oldName;
        }

        public void redo()
        {
            m_color.Name = m_name;
        }

        public string Name
        {
            get
            {
                return "Rename color";
            }
        }
    }
}
