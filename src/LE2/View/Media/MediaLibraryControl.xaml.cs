/*
 * Shows the media manager's slots as a drag-reorderable list, with buttons to batch-add, clear and
 * consolidate media, and a transcode action for video slots. init must supply the main view and
 * the manager before the control is shown, because the visibility, drag-drop and button handlers
 * all use them. When the control first becomes visible, the list is filled with one
 * SlotContainerControl per slot. While it is visible, a one-second timer refreshes every
 * container. Dropping an item exchanges the sources of the two slots. Consolidation runs on a
 * worker thread while a modal progress form occupies the UI thread.
 */
namespace LE2.View.Media {
    using LE2.Model.Media;    
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Shapes;
    using WinForm = System.Windows.Forms;
    using LE.Model;
    using LE.View;
    using WPF.JoshSmith.ServiceProviders.UI;

    public partial class MediaLibraryControl : UserControl {
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that created it, so the refresh touches
        /// WPF controls from the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        private LE2.Model.Media.MediaManager m_manager;
        private LE.View.IMainView m_view;
        ListViewDragDropManager<SlotContainerControl> m_dragMgr;

        public MediaLibraryControl() {
            InitializeComponent();

            closeBtn.Click += closeBtn_Click;
            batchAddBtn.Click += batchAddBtn_Click;
            clearAllBtn.Click += clearAllBtn_Click;
            consolidateAllBtn.Click += ConsolidateAllBtn_Click;
            IsVisibleChanged += MediaLibraryControl_IsVisibleChanged;

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
            // Attaches drag and drop to slotList; ProcessDrop below decides what a drop does to
            // the underlying slots.
            m_dragMgr = new ListViewDragDropManager<SlotContainerControl>(slotList);
            m_dragMgr.ShowDragAdorner = true;
            m_dragMgr.DragAdornerOpacity = 0.7;
            m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;
        }

        /// <summary>
        /// Exchanges the sources through their paths and names. If slot 2 holds A and slot 5 holds
        /// B, dragging 2 onto 5 clears slot 2, sets slot 5 from A's path and then sets slot 2 from
        /// B's path. An empty slot contributes null path and name.
        /// </summary>
        private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<SlotContainerControl> e) {
            try {
                MediaSlot oldSlot = m_manager.getSlot(e.OldIndex);
                string oldPath = oldSlot.Source?.FilePath;
                string oldName = oldSlot.Source?.Name;

                MediaSlot newSlot = m_manager.getSlot(e.NewIndex);
                string newPath = newSlot.Source?.FilePath;
                string newName = newSlot.Source?.Name;

                oldSlot.Source = null; //remove from old slot
                newSlot.setSourceFromPath(oldPath, oldName); //set to new slot

                oldSlot.setSourceFromPath(newPath, newName); //set new media to old slot.
            }
            catch (Exception ex) {
                m_view.EventHandler.onError("Error moving media", ex);
            }
        }

        // Consolidate all media by copying all files to a specified directory.       
        private void ConsolidateAllBtn_Click(object sender, RoutedEventArgs e) {
            // Nothing is copied unless the user confirms here and then picks a folder.
            DoYouWantToWindow win = new DoYouWantToWindow("This will copy all your files in the same directory to make it easy to transfer the project to another computer.", "Consolidate", "Cancel");
            if (win.show() != WinForm.DialogResult.Yes) {
                return;
            }

            try {                
                WinForm.FolderBrowserDialog folderDlg = new WinForm.FolderBrowserDialog();
                // The folder dialog starts in the manager's base directory.
                folderDlg.SelectedPath = m_manager.BaseDir;
                if (folderDlg.ShowDialog() != WinForm.DialogResult.OK) {
                    return;
                }

                WorkProgress progress = new WorkProgress();
                WorkProgressForm prgForm = new WorkProgressForm(progress);
                // The worker is started before ShowDialog, so the work proceeds while ShowDialog
                // keeps the UI thread in the progress form's modal loop.
                Thread processThread = new Thread(() => consolidateThread(folderDlg.SelectedPath, progress));
                processThread.Start();
                prgForm.ShowDialog();

                // Warnings are skipped when the user cancelled.
                if (progress.Warnings.Count > 0 && !progress.IsCancelled) {
                    WarningsWindow warnWin = new WarningsWindow("Some media cannot be consolidated", progress.Warnings);
                    warnWin.ShowDialog();
                }                
            }
            catch (Exception ex) {
                m_view.EventHandler.onError("Error consolidating media", ex);
            }
        }

        // Thread to consolidate all media.
        private void consolidateThread(string destDir, WorkProgress progress) {
            // Runs on the worker thread; the count from consolidate chooses the message: 0 gives
            // "No files copied", otherwise the count followed by "file" as passed through
            // ViewConstants.pluralize.
            try {
                progress.Title = "Consolidating your media library";
                int copiedFiles;
                m_manager.consolidate(destDir, progress, out copiedFiles);
                if (copiedFiles == 0) {
                    m_view.EventHandler.onInfo("No files copied", "");
                }
                else {                    
                    m_view.EventHandler.onInfo($"{copiedFiles} {ViewConstants.pluralize("file", copiedFiles)} copied", "");
                }
            }
            catch (Exception ex) {                
                m_view.EventHandler.onError("Error consolidating media", ex);
            }
            finally {
                // In finally, so end is called after success and failure alike.
                progress.end();
            }                  
        }

        public void setFocus() {
            // BeginInvoke defers the focus change until the dispatcher runs queued work, after the
            // current handler (such as the visibility change) has returned.
            this.Dispatcher.BeginInvoke(new Action(() => {
                Keyboard.Focus(slotList);
            }));
        }

        public void init(IMainView view, LE2.Model.Media.MediaManager manager) {
            m_manager = manager;            
            m_view = view;
        }

        public LE2.Model.Media.MediaManager MediaManager {
            get { return m_manager; }
        }

        public IMainView MainView {
            get { return m_view; }
        }

        public void transcodeVideo(LE2.Model.Media.MediaSlot slot) {
            // Only slots holding a video source can be transcoded; other slots are ignored.
            if (slot.Source == null || slot.Source.Type != MediaSourceType.video) {
                return;
            }

            // Builds the suggested name from the file stem: "clip.mp4" becomes "clip-transcoded",
            // while a stem already containing "transcoded" in any case is kept. It is then made
            // unique as an .avi in the source's directory.
            string path = System.IO.Path.GetFileNameWithoutExtension(slot.Source.FilePath);
            if (path.IndexOf("transcoded", StringComparison.InvariantCultureIgnoreCase) == -1) {
                path = path + "-transcoded";
            }
            string destFileName = ViewConstants.findUniqueFileName(System.IO.Path.GetDirectoryName(slot.Source.FilePath), path, ".avi");

            // Used when the source reports a width of 0.
            int videoWidth = 256;
            int videoHeight = 100;
            if (slot.Source != null && slot.Source.Dimensions.Width != 0) {
                videoWidth = slot.Source.Dimensions.Width;
                videoHeight = slot.Source.Dimensions.Height;
            }

            TranscodeWindow win = new TranscodeWindow();
            win.DestPath = destFileName;
            win.VideoWidth = videoWidth;
            win.VideoHeight = videoHeight;
            // ShowDialog returns a nullable bool; anything but true abandons the transcode.
            if (!win.ShowDialog().Value) {
                return;
            }

            destFileName = win.DestPath;
            if (System.IO.File.Exists(destFileName)) {
                try {
                    // Opening in Append mode tests that the existing file can be opened for
                    // writing without truncating it; if that fails, the user is warned and nothing
                    // is transcoded.
                    using (System.IO.File.Open(destFileName, FileMode.Append)) { }
                }
                catch (Exception) {
                    m_view.EventHandler.onWarning("Video File Locked", "Can't overwrite the specified video file. It may already be in use.");
                    return;
                }
            }

            WorkProgress progress = new WorkProgress();
            WorkProgressForm prgForm = new WorkProgressForm(progress);
            VideoTranscoder transcoder = new VideoTranscoder();
            // With AutoHeight set, -1 is passed as the height instead of the dialog's value.
            transcoder.transcode(slot.Source.FilePath, destFileName, win.VideoWidth, win.AutoHeight ? -1 : win.VideoHeight, win.Contrast, win.Brightness, progress);
            prgForm.ShowDialog();

            // Any warning ends here, so the slot keeps its original source.
            if (progress.Warnings.Count > 0) {
                WarningsWindow warnWin = new WarningsWindow("Transcoding Problems", progress.Warnings);
                warnWin.ShowDialog();
                return;
            }
            // The slot switches to the new file only if the user did not cancel and the file
            // exists; the project is then marked modified.
            if (!progress.IsCancelled && System.IO.File.Exists(destFileName)) {
                slot.setSourceFromPath(destFileName, "");
                m_view.forceIsProjectModified();
            }
        }

        void m_refreshTimer_Tick(object sender, EventArgs e) {
            foreach (object o in slotList.Items) {
                SlotContainerControl ctrl = o as SlotContainerControl;
                // Each item is a SlotContainerControl added in
                // MediaLibraryControl_IsVisibleChanged.
                ctrl.refreshValues();
            }
        }

        private void closeBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
            m_view.MediaLibraryVisible = false;
        }

        private void batchAddBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {                
                m_manager.selectMultipleMediaFiles(0, m_view);                
            }
            catch (Exception ex) {
                m_view.EventHandler.onError("Error selecting media files", ex);
            }
        }

        private void clearAllBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
            DoYouWantToWindow win = new DoYouWantToWindow("Do you really want to clear all media?", "Clear", "Cancel");
            if (win.show() != WinForm.DialogResult.Yes) {
                return;
            }

            try {
                // The project is marked modified before the slots are cleared.
                m_view.forceIsProjectModified();
                m_manager.clearSlots();
            }
            catch (Exception ex) {
                m_view.EventHandler.onError("Error clearing media", ex);
            }
        }

        private void MediaLibraryControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.IsVisible) {
                // The list is filled only while it is empty, so later shows reuse the same
                // containers.
                if (slotList.Items.Count == 0) {
                    foreach (LE2.Model.Media.MediaSlot slot in m_manager.Slots) {
                        slotList.Items.Add(new SlotContainerControl(slot, this));
                    }
                }

                setFocus();
                // One immediate refresh so values are current without waiting a second; the timer
                // runs only while the control is visible.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else {
                m_refreshTimer.Stop();
            }
        }        
    }
}
