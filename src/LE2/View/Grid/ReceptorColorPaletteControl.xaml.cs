/*
 * Shows a palette's colors as a filterable list sorted by name, and reports which color the user
 * picks. setModel connects the control to a manager. Existing colors go through the same add
 * handler used for later ColorAdded events, and ColorRemoved drops the matching view model. Both
 * handlers re-queue themselves on the UI thread when raised from another thread.
 * m_isUpdateSuspended is set while code changes the list or the selection, so those changes do not
 * raise SelectionChanged from the list handler. Renaming a color re-runs the filter and the sort.
 */
using LE.View;
using LE2.Model.ColorPalette;
using LE2.View.Grid.ColorPalette;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LE2.View.Grid
{
	/// <summary>
	/// Logique d'interaction pour ReceptorColorPaletteControl.xaml
	/// </summary>
	public partial class ReceptorColorPaletteControl : UserControl
	{
		public delegate void SelectionChangedHandler(SuperColor color);

		/// <summary>
		/// While true, colorList_SelectionChanged still updates the clear button but returns before
		/// raising SelectionChanged.
		/// </summary>
		bool m_isUpdateSuspended = false;

		ObservableCollection<SuperColorViewModel> m_colors = new ObservableCollection<SuperColorViewModel>();
		ColorPaletteManager m_manager;
		IMainView m_view;

		public ReceptorColorPaletteControl()
		{
			InitializeComponent();

			colorList.SelectionChanged += colorList_SelectionChanged;
			colorFilter.FilterChanged += colorFilter_FilterChanged;
			clearColorsBtn.Click += clearColorsBtn_Click;
			editColorsBtn.Click += editColorsBtn_Click;

			// The empty-list notice changes only when applyFilters runs, and the clear button is
			// enabled only by a selection.
			noColorBox.Visibility = System.Windows.Visibility.Collapsed;
			clearColorsBtn.IsEnabled = false;
		}

		/**
		 * Post-constructor to setup model-side.
		 */
		public void setModel(IMainView view, ColorPaletteManager manager)
		{
			m_manager = manager;
			m_view = view;

			manager.ColorAdded += manager_ColorAdded;
			manager.ColorRemoved += manager_ColorRemoved;

			// Each existing color gets a view model and a NameChanged subscription, exactly as a
			// color added later would.
			foreach (SuperColor c in manager.Colors)
			{
				manager_ColorAdded(c);
			}
			colorList.DataContext = m_colors;
			colorList.ItemsSource = m_colors;

			// The sort applies to the list's items view, so m_colors itself keeps insertion order.
			applySort();
		}

		/**
		 * Notifies the selected Super color has changed.
		 */
		public event SelectionChangedHandler SelectionChanged;

		/**
		 * SuperColor object currently selected and changed on selection change.
		 */
		public SuperColor SuperColor
		{
			get
			{
				SuperColorViewModel m = (colorList.SelectedItem as SuperColorViewModel);
				return (m != null) ? m.SuperColor : null;
			}

			set
			{
				// A value that is not found, null included, makes FirstOrDefault return null,
				// which clears the selection.
				m_isUpdateSuspended = true;
				SuperColorViewModel vm = m_colors.FirstOrDefault(x => x.SuperColor == value);
				colorList.SelectedItem = vm;
				if(vm != null)
				{
					colorList.ScrollIntoView(vm);
				}
				m_isUpdateSuspended = false;
			}
		}

		/**
		 * Sort colors by name.
		 */
		void applySort()
		{
			// Clearing first keeps repeated calls, one per rename, from stacking duplicate sort
			// descriptions.
			colorList.Items.SortDescriptions.Clear();
			colorList.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
		}

		/**
		 * Color removed callback.
		 */
		void manager_ColorRemoved(SuperColor color)
		{
			// On a non-UI thread the removal is queued on the dispatcher and runs later, after
			// this call has returned.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					manager_ColorRemoved(color);
				}));
				return;
			}

			SuperColorViewModel viewModel = m_colors.FirstOrDefault(x => x.SuperColor == color);
			if (viewModel == null)
			{
				return;
			}

			// Removing the selected item changes the selection, and suspension keeps that change
			// from being reported.
			m_isUpdateSuspended = true;
			m_colors.Remove(viewModel);
			m_isUpdateSuspended = false;

			// Once unsubscribed, the removed view model can no longer trigger a re-filter or a
			// re-sort.
			viewModel.NameChanged -= viewModel_NameChanged;
		}

		/**
		 * Color palette color callback.
		 */
		void manager_ColorAdded(SuperColor color)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					manager_ColorAdded(color);
				}));
				return;
			}

			SuperColorViewModel viewModel = new SuperColorViewModel(color);
			viewModel.NameChanged += viewModel_NameChanged;

			m_colors.Add(viewModel);
		}

		/**
		 * Color name change callback.
		 */
		void viewModel_NameChanged(SuperColorViewModel color)
		{
			// A rename can change both whether a color passes the filters and where it sorts.
			applyFilters();
			applySort();
		}

		/**
		 * Filter changed callback.
		 */
		void colorFilter_FilterChanged(FilterBox filterBox, string[] filters)
		{
			applyFilters();
		}

		/**
		 * Apply color filters on the list.
		 */
		void applyFilters()
		{
			// Assigning the predicate makes the view re-evaluate every item. The notice then shows
			// when no item passes.
			colorList.Items.Filter = isColorVisible;

			noColorBox.Visibility = (colorList.Items.Count > 0) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		}

		/**
		 * Returns true if the color matches the filters provided.
		 */
		bool isColorVisible(object o)
		{
			SuperColorViewModel vm = o as SuperColorViewModel;
			// Every filter must match the name. With no filters, every color is visible.
			foreach (string filter in colorFilter.Filters)
			{
				if (!ViewConstants.isFilterMatching(vm.Name, filter))
				{
					return false;
				}
			}
			return true;
		}

		/**
		 * Color list selection changed callback.
		 */
		void colorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			bool hasSelected = (colorList.SelectedItem as SuperColorViewModel) != null;
			clearColorsBtn.IsEnabled = hasSelected;

			// Losing the selection is not reported here. Only the clear button reports a null
			// color.
			if (m_isUpdateSuspended || !hasSelected)
			{
				return;
			}

			if (SelectionChanged != null)
			{
				SelectionChanged(SuperColor);
			}
		}

		/**
		 * Clear selection button callback.
		 */
		void clearColorsBtn_Click(object sender, RoutedEventArgs e)
		{
			// Setting null fires colorList_SelectionChanged, which returns early, so the explicit
			// raise below is what tells listeners the color is now null.
			colorList.SelectedItem = null;
			if (SelectionChanged != null)
			{
				SelectionChanged(SuperColor);
			}
		}

		/**
		 * Open color palette button callback
		 */
		void editColorsBtn_Click(object sender, RoutedEventArgs e)
		{
			m_view.ColorPaletteVisible = true;
		}
	}
}
