/*
 * Lists media slots for selection, with a text filter and three toggle buttons that pick hue,
 * saturation or intensity output. init wraps each manager slot in a SlotViewModel holding a
 * zero-padded 1-based id, the name, and the thumbnail or a fallback brush, and then restores the
 * last selection. The last output type and last selected slot id are static, so every later
 * instance starts from them. The filter keeps slots whose name or id matches every filter term.
 * Double-clicking the list raises MediaDoubleClick.
 */
namespace LE2.View.Media {
    using LE2.Model.Media;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using LE.View;
    using System.Windows.Media.Imaging;
    using System.Windows.Media;
    using System.Windows.Input;

    public partial class MediaSelectorControl : UserControl {
        public delegate void MediaDoubleClickHandler();

        public event MediaDoubleClickHandler MediaDoubleClick;

        /// <summary>
        /// Copies the slot's id, name and images at construction; later changes to the slot's
        /// source are not reflected in these values.
        /// </summary>
        private class SlotViewModel {
            private string m_id;
            private string m_name;
            private BitmapSource m_thumbnail;
            private Brush m_defaultThumbnail;
            private MediaSlot m_slot;

            public SlotViewModel(MediaSlot slot, FrameworkElement parent) {
                m_slot = slot;

                // Shows Id + 1 with at least two digits: Id 0 gives "01", Id 11 gives "12", Id 99
                // gives "100".
                m_id = string.Format("{0:00}", slot.Id + 1);
                if (m_slot.Source != null) {
                    m_name = m_slot.Source.Name;
                    m_thumbnail = m_slot.Source.Thumbnail;
                    if (m_thumbnail == null) {
                        // The fallback brush is looked up only when the source has no thumbnail;
                        // FindResource throws if the key is not found.
                        m_defaultThumbnail = (Brush)parent.FindResource(ResourceImageForMediaSource(m_slot.Source));
                    }
                }
                else {
                    // An empty slot gets an empty name and no images.
                    m_name = "";
                }
            }

            public string Id {
                get { return m_id; }
            }

            public string Name {
                get { return m_name; }
            }

            public BitmapSource Thumbnail {
                get { return m_thumbnail; }
            }

            public Brush DefaultThumbnail {
                get { return m_defaultThumbnail; }
            }
           
            public MediaSlot Slot {
                get { return m_slot; }
            }
        }

        /// <summary>
        /// Static, so the output type chosen in one instance becomes the default for the next one.
        /// </summary>
        private static MediaSlotOutput.OutputType m_lastOutputType = MediaSlotOutput.OutputType.intensities;
        /// <summary>
        /// Static as well; it holds a slot id and is applied through SelectedSlotId in init.
        /// </summary>
        private static int m_lastSelectedId = 0;
        private MediaManager m_manager;

        private List<ToggleButton> m_outputTypeButtons = new List<ToggleButton>();

        public MediaSelectorControl() {
            InitializeComponent();

            filterBox.FilterChanged += filterBox_FilterChanged;
            mediaList.MouseDoubleClick += mediaList_MouseDoubleClick;
            mediaList.SelectionChanged += mediaList_SelectionChanged;

            hueOutputBtn.Click += outputBtn_Click;
            saturationOutputBtn.Click += outputBtn_Click;
            intensityOutputBtn.Click += outputBtn_Click;

            // The tags tie each button to its output type; the getter, the setter and the click
            // handler all read them.
            hueOutputBtn.Tag = MediaSlotOutput.OutputType.hues;
            saturationOutputBtn.Tag = MediaSlotOutput.OutputType.saturations;
            intensityOutputBtn.Tag = MediaSlotOutput.OutputType.intensities;

            m_outputTypeButtons.Add(hueOutputBtn);
            m_outputTypeButtons.Add(saturationOutputBtn);
            m_outputTypeButtons.Add(intensityOutputBtn);

            // Restores the output type chosen last in any instance.
            SelectedOutputType = m_lastOutputType;
        }

        public string Title {
            get { return titleBox.Content as string; }
            set { titleBox.Content = value; }
        }

        public bool ShowComponents {
            get { return componentsPanel.Visibility != Visibility.Collapsed; }
            set { componentsPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public void setFocus() {
            this.Dispatcher.BeginInvoke(new Action(() => {
                filterBox.setFocus();
            }));
        }

        public MediaSlotOutput.OutputType SelectedOutputType {
            get {
                // Returns the type of the first checked button, or hues when none is checked.
                foreach (ToggleButton btn in m_outputTypeButtons) {
                    if (btn.IsChecked.Value) {
                        return (MediaSlotOutput.OutputType)btn.Tag;
                    }
                }
                return MediaSlotOutput.OutputType.hues;
            }
            set {
                foreach (ToggleButton btn in m_outputTypeButtons) {
                    // Checks the one button whose tag equals the value, unchecks the others, and
                    // records the value for later instances.
                    btn.IsChecked = (MediaSlotOutput.OutputType)btn.Tag == value;
                }
                m_lastOutputType = value;
            }
        }

        public void init(MediaManager manager) {
            m_manager = manager;
            foreach (MediaSlot slot in manager.Slots) {
                SlotViewModel viewModel = new SlotViewModel(slot, this);
                mediaList.Items.Add(viewModel);
            }
            // The restored id is applied through SelectedSlotId's setter.
            SelectedSlotId = m_lastSelectedId;
        }

        public int SelectedSlotId {
            get {
                // -1 signals that nothing is selected.
                int id = -1;
                SlotViewModel viewModel = mediaList.SelectedItem as SlotViewModel;
                if (viewModel != null) {
                    id = viewModel.Slot.Id;
                }
                return id;
            }
            set {
                // The value is used as a list position; an out-of-range value makes WPF select
                // nothing.
                mediaList.SelectedIndex = value;
                mediaList.ScrollIntoView(mediaList.SelectedItem);
            }
        }

        public static string ResourceImageForMediaSource(MediaSource source) {
            // A null source, another type, or a live source with another subtype falls through to
            // "MediaVideoBrush".
            if (source != null) {
                if (source.Type == MediaSourceType.image) {
                    return "MediaImageBrush";
                }
                else if (source.Type == MediaSourceType.video) {
                    return "MediaVideoBrush";
                }
                else if (source.Type == MediaSourceType.live) {
                    if (source.SubType == MediaSourceSubType.capture) {
                        return "MediaCaptureBrush";
                    }
                    else if (source.SubType == MediaSourceSubType.screenCapture) {
                        return "MediaScreenCaptureBrush";
                    }
                    else if (source.SubType == MediaSourceSubType.streamMJPEG) {
                        return "MediaStreamBrush";
                    }
                    else if (source.SubType == MediaSourceSubType.streamJPEG) {
                        return "MediaStreamJPEGBrush";
                    }
                }
            }
            return "MediaVideoBrush";
        }

        void mediaList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // The null check covers the case where nobody has subscribed.
            if (MediaDoubleClick != null) {
                MediaDoubleClick();
            }
        }

        void mediaList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Clearing the selection leaves the remembered id unchanged.
            if (mediaList.SelectedItem != null) {
                m_lastSelectedId = (mediaList.SelectedItem as SlotViewModel).Slot.Id;
            }
        }

        /// <summary>
        /// Items that are not SlotViewModel are hidden; with no filter terms, every slot is
        /// visible.
        /// </summary>
        private bool isSlotVisible(object o) {
            SlotViewModel viewModel = o as SlotViewModel;
            if (viewModel == null) {
                return false;
            }

            foreach (string filter in filterBox.Filters) {
                if (!isSlotContainFilter(viewModel, filter)) {
                    return false;
                }
            }
            return true;
        }

        private bool isSlotContainFilter(SlotViewModel viewModel, string filter) {
            // A term may match the name or the padded id, e.g. "07" finds the slot with Id 6.
            return ViewConstants.isFilterMatching(viewModel.Name, filter) || ViewConstants.isFilterMatching(viewModel.Id, filter);
        }

        void filterBox_FilterChanged(FilterBox filterBox, string[] filters) {
            applyFilters();
        }

        void applyFilters() {
            // Assigning Filter makes the view re-evaluate every item, so a fresh predicate is set
            // on each change even though it is the same method.
            mediaList.Items.Filter = new Predicate<object>(isSlotVisible);
        }

        void outputBtn_Click(object sender, RoutedEventArgs e) {
            ToggleButton btn = sender as ToggleButton;
            // ToggleButton flips IsChecked before raising Click, so clicking the already-checked
            // button would uncheck it; re-applying the type below checks it again and keeps
            // exactly one button checked.
            e.Handled = true;
            SelectedOutputType = (MediaSlotOutput.OutputType)btn.Tag;
        }
    }
}
