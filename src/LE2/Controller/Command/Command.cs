/*
 * Contract for an undoable action with execute, undo and redo, plus a context that can be
 * restored.
 */
namespace LE2.Controller.Command
{
    public interface Command
    {
        bool execute();
        void undo();
        void redo();
        string Name { get; }
    }

    public interface CommandContext
    {
        void restore();
    }
}
