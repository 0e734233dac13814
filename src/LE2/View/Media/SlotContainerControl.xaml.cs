/*
 * Shows and edits one media slot of the library. Every source choice (file dialog, capture device
 * window, IP camera panel, screen, grid submenu, clear) ends in setSource. setSource asks the slot
 * to load the path, marks the project modified on success, reports failures through the main view
 * and redraws. refreshValues redraws from the slot: name, default thumbnail and buttons only when
 * the source object changes, and the image, info line and status on every call. The slot's
 * SourceChange event is queued onto the dispatcher before redrawing.
 */
namespace LE2.View.Media {
    using LE2.Model.Grid;
    using LE2.Model.Media;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using WinForm = System.Windows.Forms;

    /// <summary>
    /// One row of the media library: the slot's number, thumbnail, name and state, and where the user gives the slot
    /// its source (media file, capture device, IP camera, screen, grid), configures the device, transcodes the video
    /// or clears the slot.
    /// </summary>
    public partial class SlotContainerControl : UserControl {
        private MediaSlot m_slot;
        private MediaLibraryControl m_library;
        private MediaSource m_shownSource;

        /// <summary>
        /// Static, so all rows share one open-file dialog, created on first use, that keeps its
        /// last folder between uses.
        /// </summary>
        private static WinForm.OpenFileDialog m_openFileDlg;

        public SlotContainerControl(MediaSlot slot, MediaLibraryControl library) {
            InitializeComponent();

            m_slot = slot;
            m_library = library;
            // Slot ids are zero-based; the row shows them one-based with two digits, so id 4 shows
            // "05". Error messages use the same one-based number.
            idBox.Text = string.Format("{0:00}", slot.Id + 1);

            sourceBtn.Click += sourceBtn_Click;
            fileMenuItem.Click += fileMenuItem_Click;
            captureMenuItem.Click += captureMenuItem_Click;
            ipCameraMenuItem.Click += ipCameraMenuItem_Click;
            screenMenuItem.Click += screenMenuItem_Click;
            gridMenuItem.SubmenuOpened += gridMenuItem_SubmenuOpened;
            configureBtn.Click += configureBtn_Click;
            transcodeBtn.Click += transcodeBtn_Click;
            clearBtn.Click += clearBtn_Click;
            ipCameraOkBtn.Click += ipCameraOkBtn_Click;
            ipCameraCancelBtn.Click += (s, e) => ipCameraPanel.Visibility = Visibility.Collapsed;

            m_slot.SourceChange += slot_SourceChange;
            refreshValues();
        }

        public MediaSlot Slot {
            get { return m_slot; }
        }

        private void slot_SourceChange(MediaSlot slot) {
            // batch adds and consolidation change sources from their threads
            Dispatcher.BeginInvoke(new Action(refreshValues));
        }

        public void refreshValues() {
            MediaSource source = m_slot.Source;

            // Compared by reference: only a new or removed source updates the name, default
            // thumbnail and buttons. m_shownSource also starts null, so for a slot that is empty
            // at creation this block is skipped.
            if (source != m_shownSource) {
                m_shownSource = source;
                nameBox.Text = source == null ? "" : source.Name;
                // TryFindResource returns null when no resource has the key, which leaves the
                // default thumbnail empty.
                defaultThumbnail.Fill = source == null ? null : (Brush)TryFindResource(MediaSelectorControl.ResourceImageForMediaSource(source));
                configureBtn.Visibility = source != null && source.Type == MediaSourceType.live ? Visibility.Visible : Visibility.Collapsed;
                transcodeBtn.Visibility = source != null && source.Type == MediaSourceType.video ? Visibility.Visible : Visibility.Collapsed;
                clearBtn.IsEnabled = source != null;
            }
            // Without a source, the fields that change often are blanked and nothing below reads
            // the source.
            if (source == null) {
                thumbnailImage.Source = null;
                infoBox.Text = "";
                errorBox.Text = "";
                return;
            }

            thumbnailImage.Source = source.Thumbnail;
            configureBtn.IsEnabled = source.CanConfigue;

            // A zero width means the size is not known, so none is shown. For example, a 1920x1080
            // video playing at 65 s of 200 s reads "1920x1080  1:05 / 3:20  playing".
            string info = source.Dimensions.Width != 0 ? string.Format("{0}x{1}", source.Dimensions.Width, source.Dimensions.Height) : "";
            if (source.DurationMs > 0) {
                info += string.Format("  {0} / {1}", formatTime(source.PositionMs), formatTime(source.DurationMs));
            }
            if (source.IsPlaying) {
                info += "  playing";
            }
            infoBox.Text = info;

            LE.Model.SubsystemStatus status = source.Status;
            errorBox.Text = status.HasErrors || status.HasWarnings ? status.ToString(" > ") : "";
        }

        private static string formatTime(int ms) {
            // Negative times show as 0:00. "m\:ss" leaves out hours, so 1 h 2 min 5 s shows as
            // "2:05".
            return TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString(@"m\:ss");
        }

        private void setSource(string path, string name) {
            try {
                m_slot.setSourceFromPath(path, name);
                // Reached only when the slot accepted the path. On failure the project flag is
                // untouched and the error goes to the main view.
                m_library.MainView.forceIsProjectModified();
            }
            catch (Exception ex) {
                m_library.MainView.EventHandler.onError("Error setting media #" + (m_slot.Id + 1), ex);
            }
            // The redraw runs either way, so the row shows whatever source the slot holds after
            // the attempt.
            refreshValues();
        }

        private void sourceBtn_Click(object sender, RoutedEventArgs e) {
            sourceMenu.PlacementTarget = sourceBtn;
            sourceMenu.IsOpen = true;
        }

        private void fileMenuItem_Click(object sender, RoutedEventArgs e) {
            m_openFileDlg = m_openFileDlg ?? new WinForm.OpenFileDialog {
                Filter = "All (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg, *.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg;*.jpe;*.jif;*.jfif;*.jfi;*.png;*.gif;*.tiff;*.tif;*.mov;*.wmv;*.mpg;*.mp4;*.avi;*.mkv;*.webm;*.ogv;*.ogg;*.mp2;*.mpeg|All files (*.*)|*.*",
                Title = "Select a Media File"
            };
            // Opens the dialog in the current source's folder when that source's file still
            // exists; otherwise the dialog's previous folder is kept.
            if (m_slot.Source != null && System.IO.File.Exists(m_slot.Source.FilePath)) {
                m_openFileDlg.InitialDirectory = System.IO.Path.GetDirectoryName(m_slot.Source.FilePath);
            }
            if (m_openFileDlg.ShowDialog() != WinForm.DialogResult.OK) {
                return;
            }
            setSource(m_openFileDlg.FileName, System.IO.Path.GetFileName(m_openFileDlg.FileName));
        }

        private void captureMenuItem_Click(object sender, RoutedEventArgs e) {
            LiveVideoCaptureDevicesWindow win = new LiveVideoCaptureDevicesWindow();
            // Cancelling, or confirming with no device chosen, leaves the slot untouched.
            if (win.ShowDialog() != true || win.VideoDevice == null) {
                return;
            }
            string name;
            // LiveMediaSource supplies both the path and the display name; name is only an out
            // value here.
            string path = LiveMediaSource.PathForCaptureDevice(win.VideoDevice, out name);
            setSource(path, name);
        }

        private void ipCameraMenuItem_Click(object sender, RoutedEventArgs e) {
            ipCameraPanel.Visibility = Visibility.Visible;
            ipCameraUrlBox.Focus();
        }

        private void ipCameraOkBtn_Click(object sender, RoutedEventArgs e) {
            string url = ipCameraUrlBox.Text.Trim();
            // An empty address keeps the panel open and focused instead of setting a source.
            if (url == "") {
                ipCameraUrlBox.Focus();
                return;
            }
            // Index 1 of the combo selects jpeg; any other index, including -1 for no selection,
            // selects mjpeg.
            LiveMediaSource.IPCameraStreamType type = ipCameraTypeCombo.SelectedIndex == 1 ? LiveMediaSource.IPCameraStreamType.jpeg : LiveMediaSource.IPCameraStreamType.mjpeg;
            ipCameraPanel.Visibility = Visibility.Collapsed;
            setSource(LiveMediaSource.PathForIPCamera(url, type), url);
        }

        private void screenMenuItem_Click(object sender, RoutedEventArgs e) {
            setSource(ScreenCaptureMediaSource.PREFIX, "Screen");
        }

        private void gridMenuItem_SubmenuOpened(object sender, RoutedEventArgs e) {
            GridManager gridManager = m_library.MediaManager.GridManager;
            // The submenu is rebuilt each time it opens, so it reflects grids added, renamed or
            // removed since. An empty or missing manager gives a single disabled entry.
            gridMenuItem.Items.Clear();
            if (gridManager == null || gridManager.Grids.Count == 0) {
                gridMenuItem.Items.Add(new MenuItem { Header = "No grid", IsEnabled = false });
                return;
            }
            foreach (GridSimulation grid in gridManager.Grids) {
                MenuItem item = new MenuItem();
                item.Header = grid.Name;
                // A per-item copy, so each handler keeps its own grid. The handler reads the
                // grid's name at click time.
                GridSimulation g = grid;
                item.Click += (s, ev) => setSource(GridMediaSource.PathForGrid(g.Id), g.Name);
                gridMenuItem.Items.Add(item);
            }
        }

        private void configureBtn_Click(object sender, RoutedEventArgs e) {
            try {
                // Configuration errors are reported through the main view instead of propagating.
                m_slot.Source?.configure();
            }
            catch (Exception ex) {
                m_library.MainView.EventHandler.onError("Error configuring media #" + (m_slot.Id + 1), ex);
            }
        }

        private void transcodeBtn_Click(object sender, RoutedEventArgs e) {
            try {
                m_library.transcodeVideo(m_slot);
            }
            catch (Exception ex) {
                m_library.MainView.EventHandler.onError("Error transcoding media #" + (m_slot.Id + 1), ex);
            }
            // Redraws after transcoding, whether it succeeded or failed.
            refreshValues();
        }

        private void clearBtn_Click(object sender, RoutedEventArgs e) {
            // Clearing goes through setSource with a null path and name, so it gets the same error
            // reporting, modified flag and redraw as a new source.
            setSource(null, null);
        }
    }
}
