/*
 * Shows the grid simulation's notes as NoteControl children on a scaled canvas and lets the user
 * drag them. setModel builds a control and view model for each existing note and subscribes to the
 * simulation's add, delete and visibility events; onDelete tears all of that down. A view model's
 * StartMove begins a drag that captures the mouse and follows it until the left button is released
 * or the note loses focus. Delete requests go through CommandKeeper, and the control is removed
 * only when the simulation raises NoteDeleted.
 */
using LE2.Controller.Command;
using LE2.Model.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LE2.View.Grid.NoteOverlay
{
	public partial class NoteOverlayControl : Canvas
	{
		/// <summary>
		/// Mirrors the NoteControl entries in Children; each control's DataContext is its
		/// NoteViewModel, which is how notes are looked up.
		/// </summary>
		private List<NoteControl> m_controls = new List<NoteControl>();

		private OverallControl m_overallControl;
		private GridSimulation m_simulation;
		private NoteViewModel m_selectedViewModel;
		/// <summary>
		/// Mouse position at drag start, in this canvas's coordinates.
		/// </summary>
		private Point m_startMoveClickPos;
		/// <summary>
		/// Note position at drag start; MouseMove adds the mouse delta to it.
		/// </summary>
		private Point m_startMovePos;

		public NoteOverlayControl()
		{
			InitializeComponent();
		}

		public void setModel( GridSimulation simulation, OverallControl overallControl )
		{
			m_overallControl = overallControl;
			m_simulation = simulation;

			foreach( GridNote note in m_simulation.Notes )
			{
				rawAddNote( note );
			}

			m_simulation.NoteAdded += M_simulation_NoteAdded;
			m_simulation.NoteDeleted += M_simulation_NoteDeleted;
			m_simulation.IsNotesVisibleChanged += M_simulation_IsNotesVisibleChanged;
			// Applies the current visibility once, since the event only reports later changes.
			M_simulation_IsNotesVisibleChanged( null, null );
		}

		public void onDelete()
		{
			// Returns early when setModel never ran or onDelete already ran, since both set or
			// clear m_simulation.
			if (m_simulation == null)
				return;

			foreach (NoteControl noteControl in m_controls)
			{
				NoteViewModel viewModel = noteControl.DataContext as NoteViewModel;
				if (viewModel != null)
				{
					viewModel.onDeleted();
				}
			}
			m_controls.Clear();

			Children.Clear();

			m_simulation.NoteAdded -= M_simulation_NoteAdded;
			m_simulation.NoteDeleted -= M_simulation_NoteDeleted;
			m_simulation.IsNotesVisibleChanged -= M_simulation_IsNotesVisibleChanged;
			m_simulation = null;
		}

		private void M_simulation_IsNotesVisibleChanged(object sender, EventArgs e)
		{
			Visibility = m_simulation.IsNotesVisible ? Visibility.Visible : Visibility.Collapsed;
		}

		private void M_simulation_NoteDeleted(object sender, GridNote e)
		{
			// Finds the view model whose Model is the deleted note; rawDeleteNote ignores a null
			// result.
			rawDeleteNote( m_controls.Select(c => c.DataContext as NoteViewModel).FirstOrDefault(c => c.Model == e));
		}

		private void M_simulation_NoteAdded(object sender, GridNote e)
		{
			rawAddNote( e );
		}

		public void setScale(double scale)
		{
			this.scaleTransform.ScaleX = this.scaleTransform.ScaleY = scale;
			// Buttons get the inverse scale, for example scale 2 gives ButtonScale 0.5.
			m_controls.ForEach(c => (c.DataContext as NoteViewModel).ButtonScale = 1.0 / scale);
		}

		public void editNote(GridNote note)
		{
			NoteControl control = m_controls.FirstOrDefault(c => (c.DataContext as NoteViewModel)?.Model == note);
			if (control == null)
				return;

			control.edit();
		}

		private NoteControl rawAddNote(GridNote note)
		{
			// Clamps the stored position into the grid bounds and writes the clamped value back
			// into the note itself.
			note.X = restrainX(note.X);
			note.Y = restrainY(note.Y);
			NoteControl control = new NoteControl();
			NoteViewModel viewModel = new NoteViewModel(m_simulation, note, m_overallControl);
			// Uses the current scale so new notes match those already updated by setScale.
			viewModel.ButtonScale = 1.0 / this.scaleTransform.ScaleX;
			viewModel.StartMove += ViewModel_StartMove;
			viewModel.RequestDelete += ViewModel_RequestDelete;
			control.DataContext = viewModel;

			m_controls.Add(control);
			Children.Add(control);

			return control;
		}

		private void ViewModel_RequestDelete(object sender, EventArgs e)
		{
			NoteViewModel viewModel = sender as NoteViewModel;
			// Runs deletion as a command; the control is removed later, when the simulation raises
			// NoteDeleted.
			CommandKeeper.execute(new DeleteGridNoteCommand(m_simulation, viewModel.Model, m_overallControl));
		}

		private void rawDeleteNote(NoteViewModel viewModel)
		{
			if (viewModel == null)
				return;

			NoteControl control = m_controls.FirstOrDefault(c => c.DataContext == viewModel);
			if (control == null)
				return;
			
			viewModel.onDeleted();
			viewModel.StartMove -= ViewModel_StartMove;
			viewModel.RequestDelete -= ViewModel_RequestDelete;
			m_controls.Remove(control);
			Children.Remove(control);
		}

		private void ViewModel_StartMove(object sender, EventArgs e)
		{
			m_selectedViewModel = sender as NoteViewModel;
			// Losing focus ends the drag just as releasing the button does.
			m_selectedViewModel.LostFocus += M_selectedViewModel_LostFocus;
			m_startMovePos = new Point(m_selectedViewModel.X, m_selectedViewModel.Y);
			m_startMoveClickPos = Mouse.GetPosition(this);
			MouseLeftButtonUp += NoteOverlayControl_MouseLeftButtonUp;
			MouseMove += NoteOverlayControl_MouseMove;
			// Capturing the mouse keeps move and button-up events coming to this canvas even when
			// the pointer leaves it.
			Mouse.Capture(this);
		}


		private void M_selectedViewModel_LostFocus(object sender, EventArgs e)
		{
			NoteOverlayControl_MouseLeftButtonUp(sender, null);
		}

		private void NoteOverlayControl_MouseMove(object sender, MouseEventArgs e)
		{
			e.Handled = true;
			Point mousePos = e.GetPosition(this);
			// For example, a click at (100, 50) on a note at (30, 40), with the mouse now at (110,
			// 45), gives (40, 35) before clamping.
			Point newPos = mousePos - m_startMoveClickPos + m_startMovePos;
			m_selectedViewModel.X = restrainX(newPos.X);
			m_selectedViewModel.Y = restrainY(newPos.Y);
		}

		private double restrainX(double x)
		{
			// The bounds are 0 and the grid's pixel width (squares times GRID_SQUARE_WIDTH) minus
			// 20.
			return LE.Model.Constants.restrainValue( x, 0.0, LE.View.ViewConstants.GRID_SQUARE_WIDTH * m_simulation.Width - 20.0);
		}

		private double restrainY( double y )
		{
			// Y uses a lower bound of 20 instead of 0.
			return LE.Model.Constants.restrainValue( y, 20.0, LE.View.ViewConstants.GRID_SQUARE_WIDTH * m_simulation.Height - 20.0 );
		}


		private void NoteOverlayControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Ends the drag by releasing capture and unhooking each handler StartMove added;
			// LostFocus also calls it, with a null event argument.
			Mouse.Capture(null);
			m_selectedViewModel.LostFocus -= M_selectedViewModel_LostFocus;
			MouseLeftButtonUp -= NoteOverlayControl_MouseLeftButtonUp;
			MouseMove -= NoteOverlayControl_MouseMove;
		}

	}
}
