/*
 * Implements the controller interface with no items: both counts are 0, copy and paste report
 * unavailable, and every selection, clipboard and mouse method returns without effect.
 */
using LE2.Model.Grid;

namespace LE2.Controller.Grid
{
	public class NullGridSimulationController: GridSimulationController
	{
		public bool canCopy()
		{
			return false;
		}

		public bool canPaste()
		{
			return false;
		}

		public void copyToClipboard()
		{
		}

		public int NbSelectedItems
		{
			get { return 0; }
		}
		
		public int NbAvailableItems
		{
			get { return 0; }
		}

		public void selectAll()
		{
		}

		public void invertSelection()
		{
		}

		public void clearSelection()
		{
		}

		public void selectColumn(int x, bool addToSelection, bool deselectIfAlreadySelected)
		{
		}

		public void selectRow(int y, bool addToSelection, bool deselectIfAlreadySelected)
		{
		}

		public void onMouseDown(int x, int y)
		{
		}

		public void onMouseMove(int x, int y)
		{
		}

		public void onMouseUp()
		{
		}
	}
}
