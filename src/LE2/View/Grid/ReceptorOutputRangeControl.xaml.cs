/*
 * Lists a fixture's output ranges for a receptor and keeps the highlighted range in step with the
 * receptor's scale minimum and maximum. setup switches which receptor is observed, builds view
 * models, selects the range matching the current scale and subscribes to scale changes. Those
 * handlers queue a reselect on the dispatcher. m_isUpdating stops SelectionChanged during
 * selection made by code, so only the user's choice is reported, as the chosen range's model.
 */
using LE2.Model.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace LE2.View.Grid
{
	/// <summary>
	/// Logique d'interaction pour ReceptorOutputRangeControl.xaml
	/// </summary>
	public partial class ReceptorOutputRangeControl : UserControl
	{
		Receptor m_receptor;
		bool m_isUpdating = false;
		List<OutputRangeViewModel> m_ranges;

		public ReceptorOutputRangeControl()
		{
			InitializeComponent();

			rangeList.SelectionChanged += new SelectionChangedEventHandler(RangeList_SelectionChanged);
		}

		void RangeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!m_isUpdating)
			{
				OutputRangeViewModel vm = rangeList.SelectedItem as OutputRangeViewModel;
				if (vm != null && SelectionChanged != null)
				{
					SelectionChanged(this, vm.Model);
				}
			}
		}

		public event EventHandler<LE2.Model.Fixtures.OutputRange> SelectionChanged;

		public void setup(List<LE2.Model.Fixtures.OutputRange> ranges, Receptor receptor)
		{
			// The previous receptor is detached first, so its scale changes stop driving this
			// list.
			if (m_receptor != null)
			{
				m_receptor.OnScaleMaximumChanged -= M_receptor_OnScaleMaximumChanged;
				m_receptor.OnScaleMinimumChanged -= M_receptor_OnScaleMinimumChanged;
			}

			m_receptor = receptor;
			// With a null receptor, the title, the list and m_ranges keep their previous contents.
			if (m_receptor != null)
			{
				titleBox.Text = LE.View.ViewConstants.capitalize(m_receptor.Attribute.Category) + " - " + m_receptor.Attribute.Fixture.Manufacturer + " " + m_receptor.Attribute.Fixture.Name;

				// m_ranges holds the same instances as ItemsSource, so select can assign
				// SelectedItem by reference.
				rangeList.ItemsSource = m_ranges = ranges.Select(r =>
				{
					return new OutputRangeViewModel(r);
				}).ToList();

				select(m_receptor.ScaleMinimum, m_receptor.ScaleMaximum);

				m_receptor.OnScaleMaximumChanged += M_receptor_OnScaleMaximumChanged;
				m_receptor.OnScaleMinimumChanged += M_receptor_OnScaleMinimumChanged;
			}
		}

		/// <summary>
		/// The argument is ignored. Both bounds are reread because a range matches only on both,
		/// and the reselect is queued to run on the UI thread.
		/// </summary>
		void M_receptor_OnScaleMinimumChanged(double value)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				select(m_receptor.ScaleMinimum, m_receptor.ScaleMaximum);
			}));
		}

		void M_receptor_OnScaleMaximumChanged(double value)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				select(m_receptor.ScaleMinimum, m_receptor.ScaleMaximum);
			}));
		}

		/// <summary>
		/// Uses exact double equality and selects the first range whose Min and Max both match. For
		/// min 0 and max 50, a 0–50 range is selected but a 0–49.9 range is not. With no match, the
		/// current selection stays.
		/// </summary>
		public void select(double min, double max)
		{
			m_isUpdating = true;
			foreach (var model in m_ranges)
			{
				if (model.Model.Min == min && model.Model.Max == max)
				{
					rangeList.SelectedItem = model;
					rangeList.ScrollIntoView(model);
					break;
				}
			}
			m_isUpdating = false;
		}

		class OutputRangeViewModel
		{
			LE2.Model.Fixtures.OutputRange m_model;

			public OutputRangeViewModel(LE2.Model.Fixtures.OutputRange model)
			{
				m_model = model;

				Name = model.Name;
				// A null ShortName becomes "", so HasShortName can read Length.
				ShortName = (model.ShortName != null && model.ShortName.Length > 0) ? model.ShortName : "";
			}

			public bool HasName
			{
				get
				{
					return Name.Length > 0;
				}
			}

			public string Name
			{
				get;
				set;
			}

			public bool HasShortName
			{
				get
				{
					return ShortName.Length > 0;
				}
			}

			public string ShortName
			{
				get;
				set;
			}

			public System.Windows.Media.Brush ColorBrush
			{
				get
				{
					// A new brush is built from the model's ARGB on every read.
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(m_model.Color.A, m_model.Color.R, m_model.Color.G, m_model.Color.B));
				}
			}

			public int ColorWidth
			{
				get
				{
					// Without a name, the color width is 200 instead of 15.
					return HasName ? 15 : 200;
				}
			}

			public bool HasColor
			{
				get
				{
					// A fully transparent color counts as having no color.
					return m_model.Color.A != 0;
				}
			}

			public string ToolTip
			{
				get
				{
					return HasName ? Name : null;
				}
			}

			public LE2.Model.Fixtures.OutputRange Model
			{
				get
				{
					return m_model;
				}
			}

			public string RangeStr
			{
				get
				{
					// Math.Round rounds halves to even, so Min 12.5 and Max 99.6 give "12%-100%".
					return string.Format("{0}%-{1}%", Math.Round(m_model.Min), Math.Round(m_model.Max));
				}
			}
		}
	}
}
