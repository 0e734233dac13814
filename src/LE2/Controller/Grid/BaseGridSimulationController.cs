/*
 * Tracks a selection of grid items of type T and turns mouse events into selection edits and
 * drags. Subclasses supply the item lookup, the full item list and the reaction to a selection
 * change. onMouseDown picks a mode (move or rangeSelect) and records the anchor cell, onMouseMove
 * applies that mode each time the cursor reaches a new cell, and onMouseUp ends it, committing a
 * drag as a MoveGridItemsCommand. Selection edits go through setItemSelectedInternal between
 * beginSelectionChange and endSelectionChange, so onSelectionChange runs at most once per batch
 * and only if something changed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using LE.Model;
using LE2.Controller.Command;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.Controller.Grid
{
	public abstract class BaseGridSimulationController<T>: GridSimulationController where T: GridItem
	{
		/// <summary>
		/// Anchor cell for range selection. It is set at the end of each mouse down and by
		/// selectColumn and selectRow, and selectRangeTo uses it as the fixed corner of the
		/// rectangle.
		/// </summary>
		private int m_startX;
		private int m_startY;
		/// <summary>
		/// Last cell seen by onMouseMove, used to drop repeated events for the same cell; both
		/// start at 0.
		/// </summary>
		private int m_lastX;
		private int m_lastY;
		/// <summary>
		/// Live selection list, kept in step with each item's IsSelected flag by
		/// setItemSelectedInternal; the SelectedItems getter hands out this same list.
		/// </summary>
		private List<T> m_selectedItems = new List<T>();
		protected EMode m_mode = EMode.none;
		private T m_draggedItem;
		/// <summary>
		/// Set by selection edits and reset by endSelectionChange, which uses it to decide whether
		/// onSelectionChange runs.
		/// </summary>
		private bool m_hasSelectionChanged;

		private GridSimulationControl m_gridControl;
		private GridSimulation m_grid;

		public BaseGridSimulationController(GridSimulation grid, GridSimulationControl gridControl)
		{
			m_grid = grid;
			m_gridControl = gridControl;
		}

		public GridSimulationControl GridSimulationControl
		{
			get { return m_gridControl; }
		}

		public GridSimulation Grid
		{
			get { return m_grid; }
		}

		public virtual bool canCopy()
		{
			return false;
		}

		public virtual bool canPaste()
		{
			return false;
		}

		public virtual void copyToClipboard()
		{
		}

		public int NbSelectedItems
		{
			get { return SelectedItems.Count; }
		}
		
		public int NbAvailableItems
		{
			get { return getAllItems().Count; }
		}

		public void selectAll()
		{
			SelectedItems = getAllItems();
		}

		public void invertSelection()
		{
			List<T> allItems = getAllItems();
			List<T> selectedItems = new List<T>();
			// Works from each item's IsSelected flag rather than m_selectedItems, then replaces
			// the whole selection through the setter.
			foreach (T item in allItems)
			{
				if (!item.IsSelected)
				{
					selectedItems.Add(item);
				}
			}
			SelectedItems = selectedItems;
		}

		public virtual void clearSelection()
		{
			// Ends an unfinished gesture first, so a pending move is committed or the range
			// display hidden before the items lose their selection.
			if (m_mode != EMode.none)
			{
				onMouseUp();
			}
			beginSelectionChange();
			internalClearSelection();
			endSelectionChange();
		}

		public List<T> SelectedItems
		{
			get { return m_selectedItems; }
			set
			{
				// Snapshot of the grid's items: entries of value that are not among them are
				// skipped, so only items present in the grid are selected.
				List<T> currentItems = getAllItems();
				beginSelectionChange();
				// Iterates over a copy because deselecting removes items from m_selectedItems.
				foreach (T item in new List<T>(m_selectedItems))
				{
					if (!value.Contains(item))
					{
						setItemSelectedInternal(item, false);
					}
				}
				foreach (T item in value)
				{
					if (currentItems.Contains(item))
					{
						setItemSelectedInternal(item, true);
					}
				}
				endSelectionChange();
			}
		}

		public void selectColumn(int x, bool addToSelection, bool deselectIfAlreadySelected)
		{
			// Anchors at the top of the column so the range spans rows 0 to Height-1. Without
			// addToSelection, and with Control up, selectRangeTo clears the old selection first.
			m_startX = x;
			m_startY = 0;
			selectRangeTo(x, m_grid.Height - 1, addToSelection, deselectIfAlreadySelected);
		}

		public void selectRow(int y, bool addToSelection, bool deselectIfAlreadySelected)
		{
			m_startX = 0;
			m_startY = y;
			selectRangeTo(m_grid.Width - 1, y, addToSelection, deselectIfAlreadySelected);
		}

		public virtual void onMouseDown(int x, int y)
		{
			m_mode = EMode.none;
			T item = getItemAtPosition(x, y);
			// Shift extends from the anchor left by the previous click, because the anchor is only
			// updated at the end of this method.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
			{
				selectRangeTo(x, y, false, false);
			}
			else if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
			{
				// Control toggles the clicked item, and only a newly added item starts a drag. An
				// empty cell starts a range, and that range keeps the existing selection while
				// Control stays held.
				if (item != null)
				{
					beginSelectionChange();
					if (m_selectedItems.Contains(item))
					{
						setItemSelectedInternal(item, false);
					}
					else
					{
						setItemSelectedInternal(item, true);
						enterMoveMode(item);
					}
					endSelectionChange();
				}
				else
				{
					m_mode = EMode.rangeSelect;
				}
			}
			else
			{
				beginSelectionChange();
				if (item != null)
				{
					// Clicking an item that is already selected keeps the whole group so it can be
					// dragged together; clicking an unselected item replaces the selection with
					// it.
					if (!m_selectedItems.Contains(item))
					{
						internalClearSelection();
						setItemSelectedInternal(item, true);
					}
					enterMoveMode(item);
				}
				else
				{
					internalClearSelection();
					m_mode = EMode.rangeSelect;
				}
				endSelectionChange();
			}
			m_startX = x;
			m_startY = y;
		}

		public virtual void onMouseMove(int x, int y)
		{
			// Ignores repeated events for the same cell, so a drag or range is recomputed only
			// when the cursor enters a new cell.
			if (m_lastX == x && m_lastY == y)
			{
				return;
			}
			if (m_mode == EMode.move)
			{
				doMove(x, y);
			}
			else if (m_mode == EMode.rangeSelect)
			{
				m_gridControl.showSelectionRange();
				// Rebuilds the rectangle from the anchor to the cursor. Without Control held, the
				// previous rectangle is cleared first, so shrinking the drag deselects cells.
				selectRangeTo(x, y);
			}

			m_lastX = x;
			m_lastY = y;
		}

		public virtual void onMouseUp()
		{
			if (m_mode == EMode.rangeSelect)
			{
				m_gridControl.hideSelectionRange();
			}
			else if (m_mode == EMode.move)
			{
				exitMoveMode();
			}
			m_mode = EMode.none;
		}

		private void enterMoveMode(T item)
		{
			m_draggedItem = item;
			// Snapshots the start position of every selected item; doMove places items relative to
			// these and exitMoveMode compares against them.
			foreach (T selectedItem in m_selectedItems)
			{
				selectedItem.InitialDragPosition = selectedItem.Position;
			}
			m_mode = EMode.move;
		}

		protected virtual void exitMoveMode()
		{
			// Only items that ended somewhere else go into the command, paired index for index
			// with their start positions; a click with no movement creates no command.
			List<T> itemsWithChangedPosition = new List<T>();
			List<IntPoint> itemStartPositions = new List<IntPoint>();
			foreach (T item in SelectedItems)
			{
				if (item.InitialDragPosition != item.Position)
				{
					itemsWithChangedPosition.Add(item);
					itemStartPositions.Add(item.InitialDragPosition);
				}
			}
			if (itemsWithChangedPosition.Count > 0)
			{
				CommandKeeper.execute(new MoveGridItemsCommand<T>(Grid, itemsWithChangedPosition, itemStartPositions, m_gridControl));
			}
		}

		private void internalClearSelection()
		{
			int count = m_selectedItems.Count;
			// Each call removes the head of the list, so index 0 is taken count times; indexing by
			// i would skip items as the list shrinks.
			for (int i = 0; i < count; i++)
			{
				setItemSelectedInternal(m_selectedItems[0], false);
			}
			m_selectedItems.Clear();
		}
		
		private void setItemSelectedInternal(T item, bool selected)
		{
			if (selected)
			{
				if (!m_selectedItems.Contains(item))
				{
					m_hasSelectionChanged = true;
					m_selectedItems.Add(item);
				}
			}
			else
			{
				// Deselecting flags a change even when the item was not selected.
				m_hasSelectionChanged = true;
				m_selectedItems.Remove(item);
			}
			item.IsSelected = selected;
		}

		private void selectRangeTo(int x, int y, bool addToSelection = false, bool deselectIfAlreadySelected = false)
		{
			beginSelectionChange();
			// Keyboard state is read on every call, so holding Control during a range drag makes
			// the rectangle accumulate instead of replacing the previous one.
			if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && !addToSelection)
			{
				internalClearSelection();
			}

			// The step points from anchor to target so the loops run inclusively in either
			// direction. For example, anchor x=5 and target x=2 give -1 and visit 5, 4, 3 and 2,
			// stopping at 1 = x + xIncrement.
			int xIncrement = 1;
			if (x - m_startX < 0)
			{
				xIncrement = -1;
			}

			int yIncrement = 1;
			if (y - m_startY < 0)
			{
				yIncrement = -1;
			}
			
			for (int rangeX = m_startX; rangeX != x + xIncrement; rangeX += xIncrement)
			{
				for (int rangeY = m_startY; rangeY != y + yIncrement; rangeY += yIncrement)
				{
					T item = getItemAtPosition(rangeX, rangeY);
					if (item != null)
					{
						// With deselectIfAlreadySelected set, an item that is already selected is
						// toggled off, which lets selectColumn and selectRow toggle whole lines.
						if (!m_selectedItems.Contains(item))
						{
							setItemSelectedInternal(item, true);
						}
						else if (deselectIfAlreadySelected)
						{
							setItemSelectedInternal(item, false);
						}
					}
				}
			}
			endSelectionChange();
		}

		private void doMove(int x, int y)
		{
			// Nothing to do while the dragged item already sits at the cursor cell.
			int xShift = x - m_draggedItem.Position.X;
			int yShift = y - m_draggedItem.Position.Y;
			if (xShift == 0 && yShift == 0)
			{
				return;
			}

			List<T> items = new List<T>(m_selectedItems);
			foreach (T item in items)
			{
				// The target keeps the item's original offset from the dragged item. If it falls
				// off the grid on an axis the item may move along, the shared x or y is pulled
				// back so that this item lands on the edge. For example, item start 1, dragged
				// start 3 and x=1 give p.X=-1, so x becomes 2 and the item lands at 0; with Width
				// 10 and p.X=12, x drops by 3. Later items see the corrected x and y.
				IntPoint p = new IntPoint(item.InitialDragPosition.X - m_draggedItem.InitialDragPosition.X + x,
				                          item.InitialDragPosition.Y - m_draggedItem.InitialDragPosition.Y + y);
				if (item.CanManuallyChangePositionX)
				{
					if (p.X < 0)
					{
						x -= p.X;
					}
					else if (p.X  >= m_grid.Width)
					{
						x -= p.X - m_grid.Width + 1;
					}
				}
				if (item.CanManuallyChangePositionY)
				{
					if (p.Y < 0)
					{
						y -= p.Y;
					}
					else if (p.Y  >= m_grid.Height)
					{
						y -= p.Y - m_grid.Height + 1;
					}
				}
			}
			
			// Repeats the placement pass once per selected item. An item whose Position does not
			// read back as p stays in items and is tried again, so an item whose target is freed
			// by another item's move in an earlier pass can still land.
			foreach (T item in m_selectedItems)
			{
				for (int i = 0; i < items.Count; i++)
				{
					bool remove = false;
					T itemInList = items[i];
					if (itemInList.CanManuallyChangePositionX || itemInList.CanManuallyChangePositionY)
					{
						IntPoint p = new IntPoint(itemInList.InitialDragPosition.X - m_draggedItem.InitialDragPosition.X + x,
						                          itemInList.InitialDragPosition.Y - m_draggedItem.InitialDragPosition.Y + y);
						// Axes the item may not move along keep its current coordinate; items
						// fixed on both axes are dropped from the list untouched.
						if (!itemInList.CanManuallyChangePositionX)
						{
							p.X = itemInList.Position.X;
						}
						if (!itemInList.CanManuallyChangePositionY)
						{
							p.Y = itemInList.Position.Y;
						}
						itemInList.Position = p;
						if (itemInList.Position == p)
						{
							remove = true;
						}
					}
					else
					{
						remove = true;
					}
					if (remove)
					{
						items.RemoveAt(i);
						i--;
					}
				}
			}
		}

		protected void beginSelectionChange()
		{
		}

		protected void endSelectionChange()
		{
			// Runs the subclass hook once for a whole batch of edits, then resets the flag for the
			// next batch.
			if (m_hasSelectionChanged)
			{
				onSelectionChange();
			}
			m_hasSelectionChanged = false;
		}

		/// <summary>
		/// Returns null for a cell without an item; callers treat null as an empty cell.
		/// </summary>
		protected abstract T getItemAtPosition(int x, int y);

		protected abstract void onSelectionChange();

		protected abstract List<T> getAllItems();

		public enum EMode
		{
			none,
			move,
			rangeSelect,
			fill,
		}
	}
}
