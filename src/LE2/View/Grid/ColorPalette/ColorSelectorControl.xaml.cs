/*
 * Ties a color-circle editor to a list of SuperColorViewModel objects, keeps a reorderable list of
 * favorite colors, and shows a gradient preview of the current colors. Marker edits on
 * circleControl copy the circle's colors into every view model and mark the preview dirty; a 70 ms
 * timer, running only while the control is visible, redraws the preview at most once per tick.
 * When this control assigns circleControl.Colors itself, it sets m_isUpdateSuspended so the marker
 * handler does not copy those colors back mid-assignment. Loop mode appends a copy of the first
 * color to close the sequence. Favorites are written to and read from XML as h/s/l attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Interop;
using System.ComponentModel;
using LE.Model.Color;
using WPF.JoshSmith.ServiceProviders.UI;
using System.Collections.ObjectModel;
using System.Xml;
using LE.Model;
using LE2.Model.ColorPalette;

namespace LE2.View.Grid.ColorPalette
{
    /// <summary>
    /// Interaction logic for ColorSelectorControl.xaml
    /// </summary>
    public partial class ColorSelectorControl : UserControl
    {
        /// <summary>
        /// Bindable favorite entry: assigning HSL recomputes the RGB Color and raises
        /// PropertyChanged for "Color" only, so bindings to the swatch refresh while HSL itself
        /// stays unnotified.
        /// </summary>
        public class FavoriteColorViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Color keeps its default value until the HSL setter runs, so entries are always
            /// created with an initializer that sets HSL.
            /// </summary>
            private HSL m_hsl = new LE.Model.Color.HSL();

            public HSL HSL {
                get {
                    return m_hsl;
                }
                set {
                    m_hsl = value;
                    var rgb = new RGB();
                    LE.Model.Color.ColorConverter.HSL2RGB(value, rgb);
                    Color = System.Windows.Media.Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Color"));
                }
            }

            public System.Windows.Media.Color Color { get; private set; }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Bound as favoriteColors.ItemsSource; its order is what drag-and-drop changes and what
        /// save() writes.
        /// </summary>
        private ObservableCollection<FavoriteColorViewModel> m_favoriteColors = new ObservableCollection<FavoriteColorViewModel>();

        /// <summary>
        /// All entries receive the same colors and flags; the first entry serves as the source
        /// whenever a single value is read.
        /// </summary>
        private List<SuperColorViewModel> m_colorViewModels = new List<SuperColorViewModel>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so updateGradient can touch WPF elements
        /// without dispatching.
        /// </summary>
        private System.Windows.Forms.Timer m_updateGradientTimer = new System.Windows.Forms.Timer();
        private ListViewDragDropManager<FavoriteColorViewModel> m_favoriteColorsDragMgr;

        private bool m_isGradientInvalidated = false;
        /// <summary>
        /// The requested loop mode; it can differ from circleControl.IsLoop until setColorsForLoop
        /// adds the closing color.
        /// </summary>
        private bool m_isLoop = false;
        private bool m_isUpdateSuspended = false;

        public ColorSelectorControl()
        {
            InitializeComponent();

            selectorControl.setCircle(circleControl);
            circleControl.MarkerChanged += circleControl_MarkerChanged;
            // No view models exist yet, so this call returns at once; the first real draw follows
            // the ColorViewModels assignment.
            updateGradient();

            m_updateGradientTimer.Interval = 70;
            m_updateGradientTimer.Tick += m_updateGradientTimer_Tick;

            selectorControl.AddToFavorite += SelectorControl_AddToFavorite;

            addDefaultFavoriteColors();
            favoriteColors.ItemsSource = m_favoriteColors;
            m_favoriteColorsDragMgr = new ListViewDragDropManager<FavoriteColorViewModel>(favoriteColors);
            m_favoriteColorsDragMgr.ShowDragAdorner = true;
            m_favoriteColorsDragMgr.DragAdornerOpacity = 0.7;
            m_favoriteColorsDragMgr.ProcessDrop += M_favoriteColorsDragMgr_ProcessDrop;
            // Setting both to false lets a drag start on the favorite buttons themselves.
            m_favoriteColorsDragMgr.IgnoreButtons = m_favoriteColorsDragMgr.IgnoreFocusableElements = false;

            // Starts the timer only while shown, so a hidden control does no periodic work.
            IsVisibleChanged += ColorSelectorControl_IsVisibleChanged;
        }

        /// <summary>
        /// Writes one "color" element per favorite in current list order, which keeps the
        /// drag-arranged order across save and load.
        /// </summary>
        public void save(XmlNode node) {
            var fcNode = XmlHelpers.createChild(node, "favoriteColors");
            foreach (var c in m_favoriteColors) {
                var cNode = XmlHelpers.createChild(fcNode, "color");
                XmlHelpers.setAttribute(cNode, "h", c.HSL.Hue);
                XmlHelpers.setAttribute(cNode, "s", c.HSL.Saturation);
                XmlHelpers.setAttribute(cNode, "l", c.HSL.Luminance);
            }
        }

        /// <summary>
        /// An existing favoriteColors element replaces the list, even if it holds no colors;
        /// children not named "color" are skipped, and a missing attribute throws and is rethrown
        /// wrapped. Colors parsed before the failing one remain in the list.
        /// </summary>
        public void load(XmlNode node) {
            try {
                var fcNode = XmlHelpers.getOptionalChild(node, "favoriteColors");
                if (fcNode != null) {
                    m_favoriteColors.Clear();
                    foreach (XmlNode cNode in fcNode.ChildNodes) {
                        if (cNode.Name == "color") {
                            float h = ((float)XmlHelpers.getMandatoryAttributeAsDouble(cNode, "h"));
                            float s = ((float)XmlHelpers.getMandatoryAttributeAsDouble(cNode, "s"));
                            float l = ((float)XmlHelpers.getMandatoryAttributeAsDouble(cNode, "l"));
                            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new LE.Model.Color.HSL(h, s, l) });
                        }
                    }
                }
                else {
                    // Data without a favoriteColors element falls back to the seven defaults
                    // instead of keeping the current list.
                    addDefaultFavoriteColors();
                }

            }
            catch (Exception x) {
                throw new Exception("Error loading favorite colors", x);
            }
        }

        /// <summary>
        /// Seven entries with saturation 1 and luminance 0.5 at hues 0, 40, 60, 120, 180, 240 and
        /// 300.
        /// </summary>
        private void addDefaultFavoriteColors() {
            m_favoriteColors.Clear();
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(0, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(40, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(60, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(120, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(180, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(240, 1, 0.5f) });
            m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = new HSL(300, 1, 0.5f) });
        }

        private void M_favoriteColorsDragMgr_ProcessDrop(object sender, ProcessDropEventArgs<FavoriteColorViewModel> e) {
            (favoriteColors.ItemsSource as ObservableCollection<FavoriteColorViewModel>).Move(e.OldIndex, e.NewIndex);
        }

        private void SelectorControl_AddToFavorite(object sender, HSL e) {
            // Duplicates are rejected by HSL.Equals, so adding the same color twice leaves a
            // single entry.
            if (!m_favoriteColors.Any(c => c.HSL.Equals(e))) {
                m_favoriteColors.Add(new FavoriteColorViewModel() { HSL = e });
            }
        }

        private void ColorSelectorControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.IsVisible) {
                m_updateGradientTimer.Start();
            }
            else {
                m_updateGradientTimer.Stop();
            }
        }

        private void m_updateGradientTimer_Tick(object sender, EventArgs e) {
            if (m_isGradientInvalidated) {
                m_isGradientInvalidated = false;
                updateGradient();
            }
        }

        /// <summary>
        /// The setter loads the first view model's colors into the circle with updates suspended,
        /// then takes the loop state from the circle; an empty list makes First() throw.
        /// </summary>
        public List<SuperColorViewModel> ColorViewModels {
            get {
                return m_colorViewModels;
            }
            set {
                m_colorViewModels = value;
                m_isUpdateSuspended = true;
                circleControl.Colors = m_colorViewModels.First().SuperColor.Colors;
                m_isUpdateSuspended = false;
                m_isLoop = circleControl.IsLoop;
                updateGradient();
            }
        }

        public bool IsLoop {
            get {
                return m_isLoop;
            }
            set {
                // Returns early on an unchanged value, so setting true twice does not append a
                // second closing color.
                if (IsLoop == value) { return; }
                m_isLoop = value;
                setColorsForLoop(value);
            }
        }

        /// <summary>
        /// Reads from the first view model, so it throws while ColorViewModels is empty; the setter
        /// applies the value to every view model.
        /// </summary>
        public bool EquidistantColors {
            get {
                return m_colorViewModels.First().EquidistantColors;
            }
            set {
                m_colorViewModels.ForEach(c => { c.EquidistantColors = value; });
                updateGradient();
            }
        }


        public bool SnapTransitions {
            get {
                return m_colorViewModels.First().SnapTransitions;
            }
            set {
                m_colorViewModels.ForEach(c => { c.SnapTransitions = value; });
                updateGradient();
            }
        }

        /// <summary>
        /// Keeps only the first color; each view model gets its own array copy of the single-color
        /// list.
        /// </summary>
        public void resetColors() {
            m_isUpdateSuspended = true;
            circleControl.Colors = new HSL[] { m_colorViewModels.First().SuperColor.Colors[0] };
            m_colorViewModels.ForEach(c => { c.SuperColor.Colors = circleControl.Colors.ToArray(); });
            m_isUpdateSuspended = false;
            updateGradient();
        }

        /// <summary>
        /// Only acts with more than one color: for example [A, B, C] becomes [A, B, C, copy of A]
        /// when looping, and the last entry is dropped when looping ends.
        /// </summary>
        private void setColorsForLoop(bool isLoop) {
            var list = new List<HSL>(circleControl.Colors);
            if (list.Count > 1) {
                if (isLoop) {
                    list.Add(new HSL(list.First()));
                }
                else {
                    list.RemoveAt(list.Count - 1);
                }
                m_isUpdateSuspended = true;
                circleControl.Colors = list;
                m_isUpdateSuspended = false;
                // Passing null runs the normal marker path so the new list reaches every view
                // model and marks the preview dirty.
                circleControl_MarkerChanged(null);
            }
        }

        /// <summary>
        /// Returns at once while this control is assigning colors itself.
        /// </summary>
        private void circleControl_MarkerChanged(ColorMarkerControl marker) {
            if (m_isUpdateSuspended) { return; }
            // Queued on the dispatcher so it runs after the current marker change finishes,
            // re-closing the loop when looping is requested but the circle reports it open.
            Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)(() => {
                if (m_isLoop && !circleControl.IsLoop && circleControl.Colors.Count() > 1) {
                    setColorsForLoop(true);
                }
            }), null);
            foreach(var vm in m_colorViewModels) {
                vm.SuperColor.Colors = circleControl.Colors.ToArray();
                // These getters read the first view model, so every view model ends up with the
                // first one's flags.
                vm.EquidistantColors = EquidistantColors;
                vm.SnapTransitions = SnapTransitions;
            }
            // Only sets the flag; the timer tick performs the redraw.
            m_isGradientInvalidated = true;
        }

        private void updateGradient() {
            if (m_colorViewModels.Count == 0) { return; }
            gradientPreviewControl.GradientColors = m_colorViewModels.First().SuperColor.Colors;
            gradientPreviewControl.EquidistantColors = EquidistantColors;
            gradientPreviewControl.SnapTransitions = SnapTransitions;
            // Hidden rather than Collapsed keeps the layout space when the circle holds a single
            // color.
            gradientBox.Visibility = circleControl.Colors.Count() > 1 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// The button's Tag carries its favorite; the color goes to the selected marker, and
        /// nothing happens without a selection.
        /// </summary>
        private void FavoriteColor_Click(object sender, RoutedEventArgs e) {
            if (circleControl.SelectedMarker == null) {
                return;
            }
            var fc = (sender as Button).Tag as FavoriteColorViewModel;
            circleControl.setMarkerHSL(circleControl.SelectedMarker, fc.HSL);
        }

        private void FavoriteColor_Delete(object sender, RoutedEventArgs e) {
            // Marked handled before the dialog so this routed event goes no further up the tree.
            e.Handled = true;
            DoYouWantToWindow w = new DoYouWantToWindow("Delete this favorite color?", "Delete", "Cancel");
            if (w.show() != System.Windows.Forms.DialogResult.Yes) { return; }
            var fc = (sender as Button).Tag as FavoriteColorViewModel;
            m_favoriteColors.Remove(fc);
        }
    }
}
