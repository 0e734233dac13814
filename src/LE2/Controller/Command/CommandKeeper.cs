using System;
using System.Collections.Generic;

namespace LE2.Controller.Command
{
    /// <summary>
    /// Runs every user command, keeps the undo and redo stacks and the project's "modified" flag.
    /// Each command is kept with the selection context that was current when it ran; undo and redo restore it.
    /// </summary>
    public static class CommandKeeper
    {
        /// <summary>Thrown by a command's undo when the user declines it: the command stays on the undo stack.</summary>
        public class CancelledException : Exception
        {
        }

        private class Entry
        {
            public Command Command;
            public CommandContext Context;
        }

        private static readonly Stack<Entry> s_undo = new Stack<Entry>();
        private static readonly Stack<Entry> s_redo = new Stack<Entry>();

        public static bool IsModified { get; set; }

        /// <summary>The UI selection that the next commands act on.</summary>
        public static CommandContext Context { get; set; }

        /// <summary>Runs the command; only a command that changed something is kept for undo.</summary>
        public static void execute(Command command)
        {
            if (!command.execute()) return;
            // The selection current at run time is stored with the command; undo and redo bring it
            // back.
            s_undo.Push(new Entry { Command = command, Context = Context });
            // Any new change discards the redo history.
            s_redo.Clear();
            IsModified = true;
        }

        public static void undo()
        {
            if (s_undo.Count == 0) return;
            // Peeked, not popped: if undo throws CancelledException, the entry stays on top and
            // nothing else changes.
            Entry entry = s_undo.Peek();
            try
            {
                entry.Command.undo();
            }
            catch (CancelledException)
            {
                return;
            }
            s_undo.Pop();
            s_redo.Push(entry);
            // Set even when undo returns to the saved state; only reset clears the flag.
            IsModified = true;
            restore(entry);
        }

        public static void redo()
        {
            if (s_redo.Count == 0) return;
            Entry entry = s_redo.Pop();
            entry.Command.redo();
            s_undo.Push(entry);
            IsModified = true;
            restore(entry);
        }

        /// <summary>Forgets every command (new or loaded project).</summary>
        public static void reset()
        {
            s_undo.Clear();
            s_redo.Clear();
            Context = null;
            IsModified = false;
        }

        private static void restore(Entry entry)
        {
            // An entry without a context leaves the current Context as it is.
            if (entry.Context == null) return;
            entry.Context.restore();
            Context = entry.Context;
        }
    }
}
