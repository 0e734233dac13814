using System.Windows.Input;

namespace LE2.View
{
    /// <summary>
    /// Returning false lets the caller pass the key on to other handling.
    /// </summary>
    public interface KeyboardHandler
    {
        /// <summary>
        /// Traite un key-press.
        /// </summary>
        /// <param name="e">les arguments de l'événement de clavier</param>
        /// <returns>true s'il l'événement a été traité</returns>
        bool onKeyDown(KeyEventArgs e);
    }
}
