/*
 * Groups commands under one undo entry: execute runs each child and remembers those that changed
 * something, and undo and redo replay only those.
 */
using System.Collections.Generic;

namespace LE2.Controller.Command
{
    /// <summary>Several commands run, undone and redone as one.</summary>
    public class CompositeCommand : Command
    {
        private readonly List<Command> m_commands = new List<Command>();
        private readonly List<Command> m_executed = new List<Command>();

        public void add(Command command)
        {
            m_commands.Add(command);
        }

        public int Count
        {
            get { return m_commands.Count; }
        }

        /// <summary>Runs every command; false when none changed anything.</summary>
        public bool execute()
        {
            m_executed.Clear();
            foreach (Command c in m_commands)
            {
                if (c.execute()) m_executed.Add(c);
            }
            return m_executed.Count > 0;
        }

        public void undo()
        {
            int i = m_executed.Count - 1;
            try
            {
                for (; i >= 0; i--)
                {
                    // Undo runs newest first. If child i throws, for example CancelledException,
                    // the children after it, already undone, are redone so the group stays fully
                    // applied. The exception then goes on, so CommandKeeper keeps the group on the
                    // undo stack.
                    m_executed[i].undo();
                }
            }
            catch
            {
                for (int j = i + 1; j < m_executed.Count; j++)
                {
                    m_executed[j].redo();
                }
                throw;
            }
        }

        public void redo()
        {
            foreach (Command c in m_executed)
            {
                c.redo();
            }
        }

        public string Name
        {
            // Before execute, or when several children changed, this gives "Multiple changes".
            get { return m_executed.Count == 1 ? m_executed[0].Name : "Multiple changes"; }
        }
    }
}
