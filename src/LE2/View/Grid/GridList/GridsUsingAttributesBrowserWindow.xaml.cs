/*
 * A window lists grids that use a given set of attributes. Selecting or double-clicking a grid
 * makes it the visible simulation and, if that succeeds, selects those attributes in it. The list
 * is a copy of the grids passed in, pruned when the grid manager deletes a grid, and that
 * subscription is removed on close.
 */
using LE.Model.Fixtures;
using LE2.Model.Grid;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LE2.View.Grid.GridList
{
	public partial class GridsUsingAttributesBrowserWindow: Window
	{
		private OverallControl 		m_overallControl;
		ObservableCollection<GridSimulationViewModel>
									m_grids;
		IEnumerable<LE.Model.Fixtures.Attribute>		m_attributes;

		public GridsUsingAttributesBrowserWindow(OverallControl overallControl, List<GridSimulationViewModel> grids, IEnumerable<LE.Model.Fixtures.Attribute> attributes)
		{
			InitializeComponent();

			m_overallControl = overallControl;
			Owner = Application.Current.MainWindow;
			// The sequence is materialized once, so each later selection uses the same fixed set
			// of attributes.
			m_attributes = attributes.ToArray();

			overallControl.ConsoleViewModel.GridManager.GridDeleted += GridManager_GridDeleted;
			// Copies the caller's list, so removals on grid deletion leave that list untouched.
			m_grids = new ObservableCollection<GridSimulationViewModel>(grids);
			this.grids.ItemsSource = m_grids;
			this.grids.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("TotalName", System.ComponentModel.ListSortDirection.Ascending));
			this.grids.SelectionChanged += Grids_SelectionChanged;
			this.grids.MouseDoubleClick += Grids_MouseDoubleClick;
			Closed += GridsUsingAttributesBrowserWindow_Closed;
		}

		void GridsUsingAttributesBrowserWindow_Closed(object sender, EventArgs e)
		{
			m_overallControl.ConsoleViewModel.GridManager.GridDeleted -= GridManager_GridDeleted;
		}

		void GridManager_GridDeleted(GridSimulation grid)
		{
			// Items are matched by reference to the deleted model.
			var item = m_grids.FirstOrDefault(g => g.Model == grid);
			if (item != null)
				m_grids.Remove(item);
		}

		void Grids_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			selectCurrentGrid();
		}

		void Grids_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			selectCurrentGrid();
		}

		void selectCurrentGrid()
		{
			if (grids.SelectedItem == null)
				return;

			var selection = grids.SelectedItem as GridSimulationViewModel;
			var gridModel = selection.Model;
			
			var overallControl = m_overallControl;
			overallControl.VisibleSimulation = gridModel; // select the grid...
			// The attributes are selected only if the assignment actually left this grid visible.
			if (overallControl.VisibleSimulation == gridModel) 
				selection.selectAnyOfTheseAttributes(overallControl, m_attributes);
		}
	}
}
