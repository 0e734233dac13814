/*
 * Contract for selecting grid items by row, column, all or mouse gestures, and for copying or
 * pasting them.
 */
namespace LE2.Controller.Grid
{
    public interface GridSimulationController
    {
        bool canCopy();
        bool canPaste();
        void copyToClipboard();

        int NbSelectedItems { get; }
        int NbAvailableItems { get; }

        void selectAll();
        void invertSelection();
        void clearSelection();
        /// <summary>
        /// The flags choose whether to extend the current selection and whether to toggle off an
        /// already selected column.
        /// </summary>
        void selectColumn(int x, bool addToSelection, bool deselectIfAlreadySelected);
        void selectRow(int y, bool addToSelection, bool deselectIfAlreadySelected);

        void onMouseDown(int x, int y);
        void onMouseMove(int x, int y);
        void onMouseUp();
    }
}
