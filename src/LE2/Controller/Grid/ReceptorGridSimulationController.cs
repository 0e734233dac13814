/*
 * Binds the base selection and drag behaviour to the grid's receptors, mirroring each selection
 * into the receptor configuration panel and the command keeper's context. It copies and pastes
 * receptors as XML under the "Receptors" clipboard format. It also adds painting to the mouse
 * handling: in the panel's array-fill mode a click fills the array. An empty-cell click that the
 * panel accepts for filling switches to fill mode, where moves paint instead of drawing a
 * selection range.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using LE.Model;
using LE2.Controller.Command;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.Controller.Grid
{
	public class ReceptorGridSimulationController: BaseGridSimulationController<Receptor>
	{
		private ReceptorConfigControl m_configControl;

		public ReceptorGridSimulationController(GridSimulation grid, GridSimulationControl gridControl, ReceptorConfigControl configControl)
			: base(grid, gridControl)
		{
			m_configControl = configControl;
			grid.ReceptorsDeleted += new GridSimulation.ReceptorsDeletedHandler(grid_ReceptorDeleted);
		}

		public override bool canCopy()
		{
			return SelectedItems.Count > 0;
		}

		public override bool canPaste()
		{
			// Pasting is refused while the grid has a master, whatever the clipboard holds.
			if (Grid.Master != null)
			{
				return false;
			}
			return Clipboard.ContainsData("Receptors");
		}

		public override void clearSelection()
		{
 			// Also clears the panel's own selection after the base has cleared the grid items.
 			base.clearSelection();
			m_configControl.clearSelection();
		}
		
		public override void copyToClipboard()
		{
			XmlDocument document = new XmlDocument();
			
			XmlNode receptorsNode = document.createChild("receptors");
			foreach (Receptor receptor in SelectedItems)
			{
				XmlNode receptorNode = receptorsNode.createChild("receptor");
				receptor.save(receptorNode);
			}
			
			Clipboard.SetData("Receptors", document.OuterXml);
			String infoMessage = SelectedItems.Count.ToString() + " attribute";
			if (SelectedItems.Count > 1)
			{
				infoMessage += "s";
			}
			infoMessage += " copied.";
			Grid.Console.EventHandler.onInfo(infoMessage, "");
		}

		public List<Receptor> pasteFromClipboard()
		{
			if (!Clipboard.ContainsData("Receptors"))
			{
				return new List<Receptor>();
			}

			try
			{
				lock (Grid.Console.LockObject)
				{
					String documentContents = Clipboard.GetData("Receptors") as String;
					XmlDocument document = new XmlDocument();
					document.XmlResolver = null;
					document.LoadXml(documentContents);
					
					// Receptors are placed from the same insert position the overall control gives
					// for emitters.
					IntPoint position = m_configControl.OverallControl.getBestPositionToInsertEmitter();
					List<Receptor> receptors = Grid.loadReceptors(document.getMandatoryChild("receptors"), position);
					if (receptors.Count > 0)
					{
						SelectedItems = receptors;
					}
					return receptors;
				}
			}
			catch (ValidationException)
			{
				throw;
			}
			catch (GridSimulation.GridFullException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new Exception("Unable to paste attributes from clipboard.", e);
			}
		}

		private void grid_ReceptorDeleted(IEnumerable<Receptor> receptors)
		{
			// Works on a copy and calls the setter once, and only if one of the deleted receptors
			// was selected.
			List<Receptor> selectedReceptors = new List<Receptor>(SelectedItems);
			bool change = false;
			foreach (Receptor receptor in receptors)
			{
				if (SelectedItems.Contains(receptor))
				{
					change = true;
					selectedReceptors.Remove(receptor);
				}
			}
			if (change)
			{
				SelectedItems = selectedReceptors;
			}
		}
		
		public override void onMouseDown(int x, int y)
		{
			// In array-fill mode the base selection logic is skipped and m_mode is left as it was.
			if (m_configControl.IsInArrayFillMode)
			{
				m_configControl.fillArrayAt(x, y);
			}
			else
			{
				base.onMouseDown(x, y);
			}
			
			// An empty-cell click leaves the base in rangeSelect. If the panel accepts a fill at
			// that cell, the mode becomes fill, so later moves paint and the base's range handling
			// stays idle.
			if (m_mode == EMode.rangeSelect)
			{
				m_configControl.beginFillAtPos();
				if (m_configControl.fillAtPos(x, y))
				{
					m_mode = EMode.fill;
				}
			}
		}

		public override void onMouseMove(int x, int y)
		{
			// Fill runs before the base's same-cell check, so it is called on every move event.
			// The base then only records the position, since fill is neither move nor rangeSelect,
			// and onMouseUp resets the mode.
			if (m_mode == EMode.fill)
			{
				m_configControl.fillAtPos(x, y);
			}
			
			base.onMouseMove(x, y);
		}

		protected override List<Receptor> getAllItems()
		{
			return Grid.Receptors;
		}

		protected override Receptor getItemAtPosition(int x, int y)
		{
			return Grid.getReceptorAtPoint(x, y);
		}
		
		protected override void onSelectionChange()
		{
			m_configControl.Receptors = new List<Receptor>(SelectedItems);
			CommandKeeper.Context = new ReceptorSelectionCommandContext(m_configControl.OverallControl, SelectedItems);
		}
	}

	class ReceptorSelectionCommandContext: CommandContext
	{
		private GridSimulation m_grid;
		private OverallControl m_overallControl;
		private List<Receptor> m_receptors;
		
		public ReceptorSelectionCommandContext(OverallControl overallControl, List<Receptor> receptors)
		{
			m_overallControl = overallControl;
			m_grid = m_overallControl.VisibleSimulation;
			m_receptors = new List<Receptor>(receptors);
		}

		public void restore()
		{
			m_overallControl.VisibleSimulation = m_grid;
			// Restores the recorded simulation and receptor selection and scrolls to the first
			// receptor if there is one.
			m_overallControl.SelectedReceptors = m_receptors;
			if (m_receptors.Count > 0)
			{
				m_overallControl.scrollToReceptor(m_receptors[0]);
			}
		}
	}
}
