/*
 * Two owned WPF windows list formulas gathered from the whole model: one shows every formula that
 * has text and is not in manual input mode, with a text filter, copy and go-to; the other shows
 * only formulas that carry an error, with the error text appended to the name. Each keeps an
 * observable collection that populate() reconciles by formula Guid, keeping existing view models
 * and unloading duplicates or vanished ones. Rebuilds run at construction and on refresh, or are
 * deferred two seconds by user-error status events and, in the first window, by grid additions and
 * deletions. A model reset closes the window, whose Closed handler disposes the deferred action,
 * detaches its subscriptions and unloads the view models it still holds.
 */
using System;
using LE.View;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Collections.Generic;
using static LE.View.FormulaEnumerator;

namespace LE2.View.Grid.GridList
{
	public partial class FormulasBrowserWindow: Window
	{
		public OverallControl							m_overallControl;
		/// <summary>
		/// Holds one view model per formula Guid; populate() never adds a second one for a Guid
		/// already present.
		/// </summary>
		FastObservableCollection<FormulaViewModel>		m_formulas = new FastObservableCollection<FormulaViewModel>();
		/// <summary>
		/// Set to null on close, so any event arriving later hits the ?.Defer guards and schedules
		/// nothing.
		/// </summary>
		SnappyFiltering.DeferredAction					m_populateDeferredAction;

		public FormulasBrowserWindow(OverallControl overallControl)
		{
			InitializeComponent();

			m_overallControl = overallControl;
			Owner = System.Windows.Application.Current.MainWindow;

			filterBox.FilterChanged += filterBox_FilterChanged;
			copyBtn.Click += CopyBtn_Click;
			gotoBtn.Click += GotoBtn_Click;
			refreshBtn.Click += RefreshBtn_Click;

			m_populateDeferredAction = SnappyFiltering.DeferredAction.Create(() => { populate(); });
			
			// This first populate() runs before ItemsSource is set, so its closing applyFilter
			// call sees an empty list; the applyFilter below repeats it once the items are bound.
			populate();
			formulaList.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
			
			formulaList.ItemsSource = m_formulas;
			formulaList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
			formulaList.PreviewKeyDown += FormulaList_KeyDown;
			// Attached to the window as well, so the shortcuts work wherever focus is inside it.
			// Once the window's handler marks a key handled, the list's preview handler is not
			// called, so a key press acts once.
			this.PreviewKeyDown += FormulaList_KeyDown;
			applyFilter();
			formulaList.SelectionChanged += Grids_SelectionChanged;
			formulaList.MouseDoubleClick += Grids_MouseDoubleClick;

			// Status events may be raised off the UI thread; the handler re-posts itself to the
			// dispatcher when that happens.
			m_overallControl.Console.GlobalStatus.OnEvent += GlobalStatus_OnEvent;
			m_overallControl.Console.GlobalStatus.OnEventCleared += GlobalStatus_OnEvent;
			m_overallControl.ConsoleViewModel.Model.OnReset += Model_OnReset;
			m_overallControl.ConsoleViewModel.GridManager.GridAdded += GridManager_GridAdded;
			m_overallControl.ConsoleViewModel.GridManager.GridDeleted += GridManager_GridDeleted;
			Closed += GridsWithFormulaErrorsBrowserWindow_Closed;

			filterBox.setFocus();
		}

		void GridManager_GridDeleted(LE2.Model.Grid.GridSimulation grid)
		{
			m_populateDeferredAction?.Defer(TimeSpan.FromSeconds(2));
		}

		void GridManager_GridAdded(LE2.Model.Grid.GridSimulation grid)
		{
			m_populateDeferredAction?.Defer(TimeSpan.FromSeconds(2));
		}

		void RefreshBtn_Click(object sender, RoutedEventArgs e)
		{
			populate();
		}

		void FormulaList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// With Ctrl held, C copies and F focuses the filter; without it, Enter goes to the
			// formula and F5 refreshes. Any other key passes through unhandled.
			if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
			{
				if (e.Key == Key.C)
				{
					// Null sender and arguments are fine because the click handlers never read
					// them.
					CopyBtn_Click(null, null); 
					e.Handled = true;
				}
				else if (e.Key == Key.F)
				{
					filterBox.setFocus();
					e.Handled = true;
				}
			}
			else
			{
				if (e.Key == Key.Enter)
				{
					GotoBtn_Click(null, null); 
					e.Handled = true;
				}
				else if (e.Key == Key.F5)
				{
					RefreshBtn_Click(null, null);
					e.Handled = true;
				}
			}
		}

		void GotoBtn_Click(object sender, RoutedEventArgs e)
		{
			var selection = formulaList.SelectedItem as FormulaViewModel;
			if (selection != null)
			{
				selectFormula(m_overallControl, selection);
			}
		}

		void CopyBtn_Click(object sender, RoutedEventArgs e)
		{
			var selection = formulaList.SelectedItem as FormulaViewModel;
			if (selection != null)
			{
				// Copies the selected formula's raw text; nothing is copied when no row is
				// selected.
				System.Windows.Clipboard.SetDataObject(selection.Formula.Formula);
			}
		}

		void filterBox_FilterChanged(FilterBox filterBox, string[] filters)
		{
			applyFilter();
		}

		void applyFilter()
		{
			// Reassigning the predicate makes the view re-test every item, and Items.Count then
			// counts only the visible ones. If no item passes, the no-match label is shown and the
			// list is hidden.
			formulaList.Items.Filter = isFormulaVisible;
			noFixtureMatch.Visibility = ViewConstants.boolToVisibility(formulaList.Items.Count == 0);
			formulaList.Visibility = ViewConstants.boolToVisibility(formulaList.Items.Count > 0);
			formulaCountBox.Text = ViewConstants.pluralizeAndPrepend("formula", formulaList.Items.Count);
		}

		bool isFormulaVisible(object o)
		{
			var formula = o as FormulaViewModel;
			// Every filter term must match the content or the name, so terms combine with AND. An
			// item fails at the first term that matches neither, and with no terms every item is
			// visible.
			foreach (var filter in filterBox.Filters)
			{
				if (!ViewConstants.isFilterMatching(formula.Content, filter) &&
					!ViewConstants.isFilterMatching(formula.Name, filter))
				{
					return false;
				}
			}
			return true;
		}

		void populate()
		{
			var findAllFormulas = new HashSet<Guid>();

			foreach (var formula in enumerateAllFormulas())
			{
				findAllFormulas.Add(formula.Formula.Guid);
				// This is a linear search per formula, so reconciliation grows with the square of
				// the formula count.
				var existingFormula = m_formulas.FirstOrDefault(f => f.Formula.Guid == formula.Formula.Guid);
				if (existingFormula == null)
				{
					m_formulas.Add(formula);
				}
				else
				{
					// The freshly built duplicate is unloaded and the existing instance stays in
					// the list, so its row is not replaced.
					formula.unload();
				}
			}

			// Works on a snapshot so that removing items does not disturb the loop. Example: the
			// list holds A and B and the enumeration yields B and C; C is added, the new copy of B
			// is unloaded, and A is unloaded and removed.
			foreach (var formula in m_formulas.ToArray())
			{
				if (!findAllFormulas.Contains(formula.Formula.Guid))
				{
					formula.unload();
					m_formulas.Remove(formula);
				}
			}

			applyFilter();
		}

		void Model_OnReset(object sender, EventArgs e)
		{
			// Closing is posted to the dispatcher because the reset can arrive off the UI thread;
			// the close then raises Closed, which runs the cleanup.
			Dispatcher.BeginInvoke(new MethodInvoker(() =>
			{
				Close();
			}));
		}

		void GlobalStatus_OnEvent(LE.Model.SubsystemStatus.Event e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new MethodInvoker(() =>
				{
					GlobalStatus_OnEvent(e);
				}));
				return;
			}

			// Only user-error events schedule a rebuild; cleared events come through this same
			// handler.
			if (e.Class == LE.Model.SubsystemStatus.EventClass.UserErrors)
			{
				m_populateDeferredAction?.Defer(TimeSpan.FromSeconds(2));
			}
		}

		void GridsWithFormulaErrorsBrowserWindow_Closed(object sender, EventArgs e)
		{
			// Disposed before the field is nulled; event handlers that run afterwards get past it
			// only through their null-conditional calls.
			m_populateDeferredAction.Dispose();
			m_populateDeferredAction = null;
			m_overallControl.Console.GlobalStatus.OnEvent -= GlobalStatus_OnEvent;
			m_overallControl.Console.GlobalStatus.OnEventCleared -= GlobalStatus_OnEvent;
			m_overallControl.ConsoleViewModel.Model.OnReset -= Model_OnReset;
			m_overallControl.ConsoleViewModel.GridManager.GridAdded -= GridManager_GridAdded;
			m_overallControl.ConsoleViewModel.GridManager.GridDeleted -= GridManager_GridDeleted;

			foreach (var formula in m_formulas)
			{
				formula.unload();
			}
		}

		IEnumerable<FormulaViewModel> enumerateAllFormulas()
		{
			// The factory returns null for formulas with empty text or in manual input mode and
			// builds a view model for every other formula.
			foreach (var f in FormulaEnumerator.enumerateAllFormulas<FormulaViewModel>(m_overallControl, f => { return f.Formula == "" || f.InputModeData.Mode == LE.Model.FormulaInputModeType.manual ? null : new FormulaViewModel(f); }))
			{
				yield return f;
			}
		}

		void Grids_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			selectCurrentFormula();
		}

		void Grids_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Copy and go-to are enabled only while a row is selected.
			copyBtn.IsEnabled = gotoBtn.IsEnabled = formulaList.SelectedItem != null;
		}

		void selectCurrentFormula()
		{
			if (formulaList.SelectedItem == null)
				return;

			var selection = formulaList.SelectedItem as FormulaViewModel;
			selectFormula(m_overallControl, selection);
		}
	}

	public partial class GridsWithFormulaErrorsBrowserWindow: Window
	{
		/// <summary>
		/// Shows the error beside the formula's name by overriding Name; a formula with no error
		/// reads the fallback text instead.
		/// </summary>
		class FormulaErrorViewModel: FormulaViewModel
		{
			public FormulaErrorViewModel(LE.Model.BaseFormula formula): base(formula)
			{
			}

			public override string Name
			{
				get
				{
					return base.Name + " - " + errorMessage();
				}
			}

			string errorMessage()
			{
				return Formula.Error == null ? "no error, yay!" : ViewConstants.formatFormulaError(Formula.Error);
			}
		}

		public OverallControl 						m_overallControl;
		FastObservableCollection<FormulaErrorViewModel>	m_formulaErrors = new FastObservableCollection<FormulaErrorViewModel>();
		SnappyFiltering.DeferredAction				m_populateDeferredAction;

		public GridsWithFormulaErrorsBrowserWindow(OverallControl overallControl)
		{
			InitializeComponent();

			m_overallControl = overallControl;
			Owner = System.Windows.Application.Current.MainWindow;

			m_populateDeferredAction = SnappyFiltering.DeferredAction.Create(() => { populate(); });

			populate();
			// There is no filter here; populate() fills the collection before it is bound, and the
			// view sorts it by SortName.
			formulaListBox.ItemsSource = m_formulaErrors;
			formulaListBox.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("SortName", System.ComponentModel.ListSortDirection.Ascending));
			formulaListBox.SelectionChanged += Grids_SelectionChanged;
			formulaListBox.MouseDoubleClick += Grids_MouseDoubleClick;

			m_overallControl.Console.GlobalStatus.OnEvent += GlobalStatus_OnEvent;
			m_overallControl.Console.GlobalStatus.OnEventCleared += GlobalStatus_OnEvent;
			m_overallControl.ConsoleViewModel.Model.OnReset += Model_OnReset;
			Closed += GridsWithFormulaErrorsBrowserWindow_Closed;
		}

		/// <summary>
		/// Uses the same Guid reconciliation as the first window's populate(), but there are no
		/// filter, count or visibility labels to update.
		/// </summary>
		void populate()
		{
			var findAllFormulasInError = new HashSet<Guid>();

			foreach (var formula in enumerateAllFormulasInError())
			{
				findAllFormulasInError.Add(formula.Formula.Guid);
				var existingFormula = m_formulaErrors.FirstOrDefault(f => f.Formula.Guid == formula.Formula.Guid);
				if (existingFormula == null)
				{
					m_formulaErrors.Add(formula);
				}
				else
				{
					formula.unload();
				}
			}

			foreach (var formula in m_formulaErrors.ToArray())
			{
				if (!findAllFormulasInError.Contains(formula.Formula.Guid))
				{
					formula.unload();
					m_formulaErrors.Remove(formula);
				}
			}
		}

		void Model_OnReset(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new MethodInvoker(() =>
			{
				Close();
			}));
		}

		void GlobalStatus_OnEvent(LE.Model.SubsystemStatus.Event e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new MethodInvoker(() =>
				{
					GlobalStatus_OnEvent(e);
				}));
				return;
			}

			if (e.Class == LE.Model.SubsystemStatus.EventClass.UserErrors)
			{
				m_populateDeferredAction?.Defer(TimeSpan.FromSeconds(2));
			}
		}

		void GridsWithFormulaErrorsBrowserWindow_Closed(object sender, EventArgs e)
		{
			m_populateDeferredAction.Dispose();
			m_populateDeferredAction = null;
			m_overallControl.Console.GlobalStatus.OnEvent -= GlobalStatus_OnEvent;
			m_overallControl.Console.GlobalStatus.OnEventCleared -= GlobalStatus_OnEvent;
			m_overallControl.ConsoleViewModel.Model.OnReset -= Model_OnReset;

			foreach (var formula in m_formulaErrors)
			{
				formula.unload();
			}
		}

		IEnumerable<FormulaErrorViewModel> enumerateAllFormulasInError()
		{
			foreach (var f in enumerateAllFormulas<FormulaErrorViewModel>(m_overallControl, f =>
			{
				// Only formulas whose Error is non-null get a view model.
				return f.Error == null ? null : new FormulaErrorViewModel(f);
			}))
			{
				yield return f;
			}
		}

		void Grids_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			selectCurrentFormula();
		}

		void Grids_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Unlike the first window, a selection change moves to the formula at once instead of
			// only enabling buttons.
			selectCurrentFormula();
		}

		void selectCurrentFormula()
		{
			if (formulaListBox.SelectedItem == null)
				return;

			var selection = formulaListBox.SelectedItem as FormulaErrorViewModel;
			FormulaEnumerator.selectFormula(m_overallControl, selection);
		}
	}
}
