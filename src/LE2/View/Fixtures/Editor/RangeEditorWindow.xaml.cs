/*
 * Modal dialog for editing an ordered list of named output ranges, each with a short name, a
 * colour and min/max limits. Each OutputRange is wrapped in a RangeViewModel, which shows values
 * in the chosen unit (0–255, or 0–100 in percent) and writes every edit straight back into the
 * wrapped model as a percentage. Rows can be added, deleted and reordered by drag and drop. Ranges
 * rebuilds the model list from the view models in their current row order. Because the setters
 * write into the same OutputRange objects the caller passed in, edits to existing rows reach those
 * objects whatever button closes the dialog. Only additions, removals and reordering depend on the
 * caller reading Ranges.
 */
using ColorDialog = System.Windows.Forms.ColorDialog;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using LE2.Model.Fixtures;
using System.Collections.ObjectModel;
using WPF.JoshSmith.ServiceProviders.UI;
using LE.View;
using System.ComponentModel;

namespace LE2.View.Fixtures.Editor
{
    public partial class RangeEditorWindow : Window
    {
        private EValueUnit m_valueUnit;
        public RangeEditorWindow(EValueUnit valueUnit, List<OutputRange> ranges)
        {
            InitializeComponent();

            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // The owner is the application's main window, so CenterOwner has a window to centre
            // on.
            this.Owner = Application.Current.MainWindow;

            m_valueUnit = valueUnit;

            // An empty list is replaced by four sample ranges in percent: All (0–100) and three
            // ten-percent bands. Bands 2 and 3 start 100/255 above the previous maximum, one step
            // of 255, so Function2 starts at about 10.39.
            if (ranges.Count == 0)
            {
                ranges = new List<OutputRange>();
                ranges.Add(new OutputRange() { Name = "All", Min = 0, Max = 100, });
                ranges.Add(new OutputRange() { Name = "Function1", ShortName = "f1", Min = 0, Max = 10, });
                ranges.Add(new OutputRange() { Name = "Function2", ShortName = "f2", Min = 10 + 100d / 255, Max = 20, });
                ranges.Add(new OutputRange() { Name = "Function3", ShortName = "f3", Min = 20 + 100d / 255, Max = 30, });
            }

            // Each view model converts its model's percentages into the dialog's unit as it is
            // built.
            var vms = ranges.Select(r => new RangeViewModel(r, m_valueUnit));
            m_rangeViewModels = new ObservableCollection<RangeViewModel>(vms);
            // This ObservableCollection is both the ListView source and the working list that
            // Ranges, add, delete and drag all act on.
            this.ranges.ItemsSource = m_rangeViewModels;

            // Reordering happens in ProcessDrop, which moves items within the collection.
            m_dragMgr = new ListViewDragDropManager<RangeViewModel>(this.ranges);
            m_dragMgr.ShowDragAdorner = true;
            m_dragMgr.DragAdornerOpacity = 0.7;
            m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;

            closeBtn.Click += CloseBtn_Click;
            okBtn.Click += OkBtn_Click;
            addBtn.Click += AddBtn_Click;
            deleteBtn.Click += DeleteBtn_Click;
        }

        public List<OutputRange> Ranges
        {
            get
            {
                // Returns the wrapped models in the current row order, including the sample ranges
                // if the caller's list was empty.
                return m_rangeViewModels.Select(r => r.Model).ToList();
            }
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItems is copied with ToList first, because removing items changes the
            // selection while it is being enumerated.
            foreach (RangeViewModel vm in ranges.SelectedItems.Cast<RangeViewModel>().ToList())
            {
                m_rangeViewModels.Remove(vm);
            }
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new row continues the pattern of the last one. It keeps the same width and the
            // same gap to the previous row, and any trailing number in its names goes up by one.
            RangeViewModel lastRange = m_rangeViewModels.Count > 0 ? m_rangeViewModels.Last() : null;
            var vm = new RangeViewModel(new OutputRange() { Name = "Function" + (m_rangeViewModels.Count + 1), }, m_valueUnit);
            if (lastRange != null)
            {
                decimal space = 1;
                // The gap is taken from the previous pair only when they do not overlap; otherwise
                // it stays 1. For example, rows 0–10 and 11–20 give a gap of 1, so the new row is
                // 21–30.
                if (m_rangeViewModels.Count > 1)
                {
                    RangeViewModel penultimateRange = m_rangeViewModels[m_rangeViewModels.Count - 2];

                    if (penultimateRange.Max < lastRange.Min)
                    {
                        space = lastRange.Min - penultimateRange.Max;
                    }
                }
                vm.Min = lastRange.Max + space;
                // The width is kept as the last row's Max minus its Min, but both setters clamp to
                // 0..MaxValue, so a row near the top can come out narrower.
                vm.Max = lastRange.Max - lastRange.Min + vm.Min;

                // Replaces the count-based default name set above.
                vm.Name = ViewConstants.incrementCountAtTheEndIfDigits(lastRange.Name);
                vm.ShortName = ViewConstants.incrementCountAtTheEndIfDigits(lastRange.ShortName);
            }

            m_rangeViewModels.Add(vm);
        }

        /// <summary>
        /// Move keeps the same view-model instances and raises the collection change that the
        /// ListView redraws from.
        /// </summary>
        private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<RangeEditorWindow.RangeViewModel> e)
        {
            ((ranges.ItemsSource as ObservableCollection<RangeEditorWindow.RangeViewModel>)).Move(e.OldIndex, e.NewIndex);
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true is what makes the caller's ShowDialog return true.
            this.DialogResult = true;
            this.Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        /// <summary>
        /// One colour dialog instance is reused for every row.
        /// </summary>
        ColorDialog m_colorWindow = new ColorDialog();
        private void ColorBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each row's colour button carries its view model in Tag.
            RangeViewModel vm = ((sender as Button).Tag as RangeViewModel);
            m_colorWindow.FullOpen = true;
            // Alpha is dropped in both directions: the dialog gets only RGB, and the chosen colour
            // comes back fully opaque from Color.FromRgb.
            m_colorWindow.Color = System.Drawing.Color.FromArgb(vm.Color.R, vm.Color.G, vm.Color.B);
            if (m_colorWindow.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            Color c = Color.FromRgb(m_colorWindow.Color.R, m_colorWindow.Color.G, m_colorWindow.Color.B);
            vm.Color = c;
        }
        private ObservableCollection<RangeViewModel> m_rangeViewModels;
        private ListViewDragDropManager<RangeViewModel> m_dragMgr;

        /// <summary>
        /// Wraps one OutputRange. Every setter normalises its value, writes it into the model at
        /// once and raises PropertyChanged only when the value actually changed.
        /// </summary>
        public class RangeViewModel : INotifyPropertyChanged
        {
            private EValueUnit m_unit;
            private decimal m_min;
            private OutputRange m_model;

            public RangeViewModel(OutputRange model, EValueUnit unit)
            {
                m_model = model;
                m_unit = unit;

                // The byte width is fixed at 1, matching GeneralCapabilityControl, which only
                // shows range editing at one byte per value. These assignments go through the
                // setters, so unless a converted value equals the field's starting value (0 for
                // Min, 100 for Max), the model's value is rewritten from the value converted back
                // to percent.
                Min = CapabilityControlHelpers.percentToValue(m_model.Min, unit, 1);
                Max = CapabilityControlHelpers.percentToValue(m_model.Max, unit, 1);
                ShortName = model.ShortName;
                Name = model.Name;
                Color = Color.FromArgb(model.Color.A, model.Color.R, model.Color.G, model.Color.B);
            }

            /// <summary>
            /// Upper bound for Min and Max in the current unit: 100 for percent, 255 otherwise.
            /// </summary>
            public double MaxValue
            {
                get
                {
                    if (m_unit == EValueUnit.percent)
                        return 100;

                    return 255;
                }
            }
            public string ValueUnit
            {
                get
                {
                    if (m_unit == EValueUnit.percent)
                        return "%";

                    return "";
                }
            }
            /// <summary>
            /// Two decimal places in percent, whole numbers otherwise.
            /// </summary>
            public int ValueDecimalPlaces
            {
                get
                {
                    if (m_unit == EValueUnit.percent)
                        return 2;

                    return 0;
                }
            }

            private string m_name = "Value";
            public string Name
            {
                get
                {
                    return m_name;
                }
                set
                {
                    if (m_name == value)
                    {
                        return;
                    }

                    m_name = value;
                    m_model.Name = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                }
            }

            private string m_shortName = "";
            public string ShortName
            {
                get
                {
                    return m_shortName;
                }
                set
                {
                    if (m_shortName == value)
                    {
                        return;
                    }

                    m_shortName = value;
                    // Short names are cut to five characters before they are stored; for example,
                    // "Strobe" becomes "Strob". The equality check above runs on the untrimmed
                    // value.
                    if (m_shortName.Length > 5)
                    {
                        m_shortName = m_shortName.Substring(0, 5);
                    }
                    m_model.ShortName = m_shortName;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("ShortName"));
                }
            }

            private Color m_color = Colors.Transparent;
            public Color Color
            {
                get
                {
                    return m_color;
                }
                set
                {
                    if (m_color == value)
                    {
                        return;
                    }

                    // ColorBrush is also announced, since that brush is rebuilt from Color on
                    // every read.
                    m_color = value;
                    m_model.Color = m_color;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Color"));
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("ColorBrush"));
                }
            }
            public Brush ColorBrush
            {
                get
                {
                    return new SolidColorBrush(Color);
                }
            }

            public decimal Min
            {
                get
                {
                    return m_min;
                }
                set
                {
                    // The value is clamped into 0..MaxValue before the equality check, so a value
                    // that equals the current one after clamping changes nothing.
                    if (value < 0)
                        value = 0;

                    if (value > (decimal)MaxValue)
                        value = (decimal)MaxValue;

                    if (m_min == value)
                    {
                        return;
                    }

                    m_min = value;
                    // The model always holds percentages, converted from the unit value through
                    // valueToPercent.
                    m_model.Min = MinPercent;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Min"));
                }
            }

            private decimal m_max = 100;
            public decimal Max
            {
                get
                {
                    return m_max;
                }
                set
                {
                    if (value < 0)
                        value = 0;

                    if (value > (decimal)MaxValue)
                        value = (decimal)MaxValue;

                    if (m_max == value)
                    {
                        return;
                    }

                    m_max = value;
                    // As with Min, the model gets the percentage form, not the value shown in the
                    // box.
                    m_model.Max = MaxPercent;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Max"));
                }
            }

            /// <summary>
            /// Min and Max expressed as percentages with a byte width of 1; these are the values
            /// the model stores.
            /// </summary>
            public double MinPercent
            {
                get
                {
                    return CapabilityControlHelpers.valueToPercent(Min, m_unit, 1);
                }
            }

            public double MaxPercent
            {
                get
                {
                    return CapabilityControlHelpers.valueToPercent(Max, m_unit, 1);
                }
            }

            public OutputRange Model
            {
                get
                {
                    return m_model;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
