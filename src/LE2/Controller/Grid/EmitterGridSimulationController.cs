/*
 * Binds the base selection and drag behaviour to the grid's emitters and mirrors each selection
 * into the emitter configuration panel and the command keeper's context. It also copies the
 * selected emitters to the clipboard as XML under the "Emitters" format and pastes them back into
 * the grid, selecting whatever was pasted.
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
	public class EmitterGridSimulationController: BaseGridSimulationController<Emitter>
	{
		private EmitterConfigControl m_configControl;

		public EmitterGridSimulationController(GridSimulation grid, GridSimulationControl gridControl, EmitterConfigControl configControl)
			: base(grid, gridControl)
		{
			m_configControl = configControl;
			// Keeps deleted emitters out of the selection by going through the SelectedItems
			// setter, so the panel and the context refresh as well.
			grid.EmitterDeleted += new GridSimulation.EmitterDeletedHandler(grid_EmitterDeleted);
		}

		private void grid_EmitterDeleted(Emitter emitter)
		{
			if (SelectedItems.Contains(emitter))
			{
				List<Emitter> newList = new List<Emitter>(SelectedItems);
				newList.Remove(emitter);
				SelectedItems = newList;
			}
		}

		protected override Emitter getItemAtPosition(int x, int y)
		{
			return Grid.getEmitterAtPoint(x, y);
		}
		
		protected override void onSelectionChange()
		{
			// Records the visible simulation and a copy of the selection so that restore can bring
			// back this view; the panel also gets its own copy.
			CommandKeeper.Context = new EmitterSelectionCommandContext(m_configControl.OverallControl, SelectedItems);
			m_configControl.Emitters = new List<Emitter>(SelectedItems);
		}

		protected override List<Emitter> getAllItems()
		{
			return Grid.Emitters;
		}

		public override bool canCopy()
		{
			return SelectedItems.Count > 0;
		}

		public override bool canPaste()
		{
			return Clipboard.ContainsData("Emitters");
		}

		public override void copyToClipboard()
		{
			// Builds an emitters root with one emitter child per selected item, each filled by
			// Emitter.save.
			XmlDocument document = new XmlDocument();
			
			XmlNode emittersNode = document.CreateElement("emitters");
			foreach (Emitter emitter in SelectedItems)
			{
				XmlNode emitterNode = emittersNode.createChild("emitter");
				emitter.save(emitterNode);
			}
			document.AppendChild(emittersNode);
			
			Clipboard.SetData("Emitters", document.OuterXml);
			// The message pluralises on count: 1 gives "1 source copied." and 3 gives "3 sources
			// copied."
			String infoMessage = SelectedItems.Count.ToString() + " source";
			if (SelectedItems.Count > 1)
			{
				infoMessage += "s";
			}
			infoMessage += " copied.";
			Grid.Console.EventHandler.onInfo(infoMessage, "");
		}

		public List<Emitter> pasteFromClipboard()
		{
			if (!Clipboard.ContainsData("Emitters"))
			{
				return new List<Emitter>();
			}

			try
			{
				// Loads under the console's lock object; with XmlResolver set to null, the parsed
				// document resolves no external resources.
				lock (Grid.Console.LockObject)
				{
					String documentContents = Clipboard.GetData("Emitters") as String;
					XmlDocument document = new XmlDocument();
					document.XmlResolver = null;
					document.LoadXml(documentContents);
					
					// Pasted emitters are placed from the position the overall control suggests,
					// and they become the selection only if at least one was loaded.
					IntPoint position = m_configControl.OverallControl.getBestPositionToInsertEmitter();
					List<Emitter> emitters = Grid.loadEmitters(document.getMandatoryChild("emitters"), position);
					if (emitters.Count > 0)
					{
						SelectedItems = emitters;
					}
					return emitters;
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
				throw new Exception("Unable to paste emitters from clipboard.", e);
			}
		}

		class EmitterSelectionCommandContext: CommandContext
		{
			private GridSimulation m_grid;
			private OverallControl m_overallControl;
			private List<Emitter> m_emitters;
			
			public EmitterSelectionCommandContext(OverallControl overallControl, List<Emitter> emitters)
			{
				m_overallControl = overallControl;
				m_grid = m_overallControl.VisibleSimulation;
				m_emitters = new List<Emitter>(emitters);
			}

			/// <summary>
			/// Switches back to the recorded simulation, reselects the recorded emitters and
			/// scrolls to the first of them if there is one.
			/// </summary>
			public void restore()
			{
				m_overallControl.VisibleSimulation = m_grid;
				m_overallControl.SelectedEmitters = m_emitters;
				if (m_emitters.Count > 0)
				{
					m_overallControl.scrollToEmitter(m_emitters[0]);
				}
			}
		}
	}
}
