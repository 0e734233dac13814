/*
 * Keeps a fixed bank of media slots and the operations around it: loading files into slots, saving
 * and restoring slot sources as XML, copying media into one folder, and answering
 * expression-parser functions that read colour, playback position and duration from slots. The
 * constructor builds every slot at once and spreads the slots over a few shared event handlers,
 * and all slots share the lock object and frame-rate limiter passed in. Save and load turn file
 * paths into paths relative to BaseDir, so BaseDir must be set before either is called. The nested
 * function classes hold the manager and read its slots through getSlot only after checking the
 * 1-based id themselves.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using LE.Model;
using LE.View;
using LE2.View;

namespace LE2.Model.Media
{
    /// <summary>
    /// Owns the slot list and the event handlers for its whole lifetime; the slot count never
    /// changes after construction, and slots are emptied or refilled, never added or removed.
    /// </summary>
    public class MediaManager
    {
        /// <summary>
        /// Number of slots built by the constructor; the parser functions accept ids 1 to NB_SLOTS.
        /// </summary>
        public const int NB_SLOTS = 99;

        /// <summary>
        /// Maximum number of consecutive slots that share one MediaEventHandler; with 99 slots this
        /// gives two handlers.
        /// </summary>
        private const int NB_SLOTS_PER_EVENT_HANDLER = 62;

        /// <summary>
        /// Number of colour regions the region functions accept; user region ids 1..9 map to
        /// indexes 0..8 and anything else yields 0.
        /// </summary>
        private const int NB_MEDIA_REGION = 9;

        /**
         * The event handlers
         */

        MediaEventHandler[] m_eventHandlers;

        /**
         *
         * Constructor
         *
         */

        private object m_lockObject;

        /// <summary>
        /// The lock object and frame-rate limiter are handed to every slot, so all slots
        /// synchronise on the same object.
        /// </summary>
        public MediaManager(object lockObject, FrameRateLimiter frameRateLimiter)
        {
            m_lockObject = lockObject;
            // Rounds up so every slot gets a handler: Ceiling(99 / 62.0) = Ceiling(1.597) = 2
            // handlers.
            m_eventHandlers = new MediaEventHandler[(int)Math.Ceiling(NB_SLOTS / (double)NB_SLOTS_PER_EVENT_HANDLER)];

            for (int i = 0; i < m_eventHandlers.Length; i++)
            {
                m_eventHandlers[i] = new MediaEventHandler();
            }

            for (int i = 0; i < NB_SLOTS; i++)
            {
                // Integer division groups slots into blocks: slots 0..61 go to handler 0 and slots
                // 62..98 go to handler 1.
                MediaEventHandler eventHandler = m_eventHandlers[i / NB_SLOTS_PER_EVENT_HANDLER];
                MediaSlot mediaSlot = new MediaSlot(i, lockObject, eventHandler, this, frameRateLimiter);
                // m_status and m_slots are assigned by field initialisers, which run before this
                // constructor body, so both exist here.
                mediaSlot.Status.Parent = m_status;
                // The list index equals the i passed to the slot, and load relies on this by using
                // the saved id as the list index.
                m_slots.Add(mediaSlot);
            }
        }

        /**
         *
         * Base Directory of projects
         *
	     */

        private string m_baseDir;

        /// <summary>
        /// Base folder that saved media paths are made relative to and resolved against.
        /// </summary>
        public string BaseDir 
        {
            get
            {
                return m_baseDir;
            }
            set
            {
                m_baseDir = value;


                // A trailing separator is needed because Uri.MakeRelativeUri treats a final
                // segment without a slash as a file name; for example "C:\proj" becomes
                // "C:\proj\", so a file in C:\proj\media gets "media/..." rather than
                // "proj/media/...".
                if (!(m_baseDir.EndsWith("/") || m_baseDir.EndsWith("\\")))
                {
                    m_baseDir += "\\";
                }
            }
        }

        /**
         * Grid manager
         */
        public LE2.Model.Grid.GridManager GridManager { get; set; }

        /**
         * Save/Load Methods
         */

        public void save(XmlNode node)
        {
            // Writes one "slot" element under a new "slots" element for each occupied slot; empty
            // slots leave no trace, so the file holds only slots that have a source.
            XmlNode xmlSlotsNode = XmlHelpers.createChild(node, "slots");

            // create usefull uris for saving paths
            Uri baseDirUri = new Uri(BaseDir);

            // The relative Uri for BaseDir is built once above and shared by every slot.
            foreach (MediaSlot slot in m_slots)
            {
                if (slot.Source != null)
                {
                    try
                    {
                        // Each slot writes its own id, so the gaps left by skipped empty slots are
                        // kept when the file is loaded again.
                        saveSlot(XmlHelpers.createChild(xmlSlotsNode, "slot"), slot, baseDirUri);
                    }
                    catch (Exception e)
                    {
                        // Any failure stops the whole save; the exception carries the slot id, and
                        // slots after the failing one are not written.
                        throw new Exception("Error saving media #" + slot.Id, e);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the id, the display name, and a "source" child whose relativePath and type
        /// attributes loadSlot reads back.
        /// </summary>
        private void saveSlot(XmlNode node, MediaSlot slot, Uri projectDir)
        {
            XmlHelpers.setAttribute(node, "id", slot.Id);
            XmlHelpers.setAttribute(node, "name", slot.Source.Name);

            XmlNode xmlSourceNode = XmlHelpers.createChild(node, "source");

            // For these source types FilePath is written unchanged with no relative conversion,
            // and loadSlot uses the same list of types to read it back unchanged.
            if (slot.Source.Type == MediaSourceType.live ||
                slot.Source.Type == MediaSourceType.spout ||
                slot.Source.Type == MediaSourceType.ndi ||
                slot.Source.Type == MediaSourceType.grid)
            {
                XmlHelpers.setAttribute(xmlSourceNode, "relativePath", slot.Source.FilePath);
            }
            else
            {
                try
                {
                    Uri sourceUri = new Uri(slot.Source.FilePath);
                    Uri relativeUri = projectDir.MakeRelativeUri(sourceUri);
                    XmlHelpers.setAttribute(xmlSourceNode, "relativePath", Uri.UnescapeDataString(relativeUri.ToString()));
                }
                catch (UriFormatException e)
                {
                    // new Uri throws UriFormatException when the path cannot be parsed as a Uri;
                    // the message tells the user to rename the media, and the save aborts through
                    // the caller.
                    throw new Exception("The path contains invalid characters: " + slot.Source.FilePath + ". Try saving your media under another name.", e);
                }
            }

            // The type is stored as the enum's integer value and compared as an integer on load,
            // so changing enum values would change what saved files mean.
            XmlHelpers.setAttribute(xmlSourceNode, "type", (int)slot.Source.Type);
        }

        /// <summary>
        /// Replaces every slot's source with what the XML describes; a slot that fails is logged as
        /// a warning and does not stop the rest.
        /// </summary>
        public void load(XmlNode node, WorkProgress progress)
        {
            // A cancel before this point returns before clearSlots, so the current slots are left
            // as they were.
            if (progress.IsCancelled) return;

            XmlNode slotsNode = XmlHelpers.getMandatoryChild(node, "slots");

            // create usefull uris for loading paths
            Uri baseDirUri = new Uri(BaseDir);

            progress.SubTitle = "Closing media...";
            // All slots are emptied first, so any slot not listed in the file ends up empty after
            // loading.
            clearSlots();

            // Counts every child node, including ones that are not "slot" elements, so the
            // percentage reaches 100 after the last child; with 4 children it goes 25, 50, 75,
            // 100.
            int nbSlots = slotsNode.ChildNodes.Count;
            int i = 0;

            foreach (XmlNode slotNode in slotsNode.ChildNodes)
            {
                // A cancel partway keeps the slots already loaded and leaves the rest empty.
                if (progress.IsCancelled) return;

                if (slotNode.Name == "slot")
                {
                    try
                    {
                        loadSlot(slotNode, baseDirUri, progress);
                    }
                    catch (Exception e)
                    {
                        // The number shown is the 1-based position of the child node, not the slot
                        // id.
                        progress.logWarning(String.Format("Error loading media #{0}: {1}", i + 1,
                                                                                            Constants.formatException(e, " > ") + ". Stack: " +
                                                                                            Constants.formatStackTrace(e, " > ")));
                    }
                }

                i++;
                progress.Percent = (int)((double)i / (double)nbSlots * 100);
            }
        }

        /// <summary>
        /// Validates the id, rebuilds an absolute path from the stored relative path, and sets the
        /// source of the slot with that id.
        /// </summary>
        private void loadSlot(XmlNode node, Uri projectDir, WorkProgress progress)
        {
            // load data

            int slotId = XmlHelpers.getMandatoryAttributeAsInt(node, "id");
            // The id must be an index into m_slots (0..98); this check is needed because getSlot
            // would silently redirect a bad id to slot 0 and overwrite it.
            if (slotId < 0 || slotId >= m_slots.Count)
            {
                throw new Exception("Bad slot's id: " + slotId);
            }

            XmlNode xmlSourceNode = XmlHelpers.getMandatoryChild(node, "source");
            string relativePath = XmlHelpers.getMandatoryAttributeAsString(xmlSourceNode, "relativePath");
            int type = XmlHelpers.getMandatoryAttributeAsInt(xmlSourceNode, "type");

            string absolutePath = "", name = "";
            try
            {
                // Mirrors saveSlot: these types kept their path unchanged, so it is used as both
                // path and default name.
                if (type == (int)MediaSourceType.live || type == (int)MediaSourceType.spout || type == (int)MediaSourceType.ndi || type == (int)MediaSourceType.grid)
                {
                    absolutePath = relativePath;
                    name = absolutePath;
                }
                else
                {
                    Uri relativeUri = new Uri(projectDir, relativePath);
                    absolutePath = Uri.UnescapeDataString(relativeUri.AbsolutePath);
                    name = Path.GetFileName(absolutePath);
                }
            }
            catch (Exception ex)
            {
                // A path that cannot be resolved is logged here and the slot stays empty;
                // returning instead of throwing stops load from logging a second warning for the
                // same slot.
                progress.logWarning("Ignoring media with path: " + relativePath + ". Error: " + Constants.formatException(ex, " > "));

                return;
            }

            // create slot

            try
            {
                // The saved "name" attribute overrides the derived name when present; otherwise
                // the file name or raw path derived above is kept.
                name = XmlHelpers.getOptionalAttributeAsString(node, "name", name);
                progress.SubTitle = "Loading media " + name + "...";
                getSlot(slotId).setSourceFromPath(absolutePath, name);
            }
            catch (Exception e)
            {
                // Wrapped with the absolute path and rethrown; load catches it and turns it into a
                // warning.
                throw new Exception("Error setting media's source from path: " + absolutePath, e);
            }
        }

        /**
         *
         * Base members
         *
         */

        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Status object that every slot's status points to as its parent (set in the constructor).
        /// </summary>
        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        /**
         *
         * Slots as list
         *
         */

        private List<MediaSlot> m_slots = new List<MediaSlot>();

        /// <summary>
        /// Always NB_SLOTS after construction, because slots are never added or removed.
        /// </summary>
        public int NbSlots
        {
            get
            {
                return m_slots.Count;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers affect the manager
        /// directly.
        /// </summary>
        public List<MediaSlot> Slots
        {
            get
            {
                return m_slots;
            }
        }

        /// <summary>
        /// Out-of-range indexes do not throw but fall back to slot 0; for example getSlot(-1) and
        /// getSlot(99) both return the first slot, so callers that need strict ids check the range
        /// first.
        /// </summary>
        public MediaSlot getSlot(int index)
        {
            if (index < 0 || index >= m_slots.Count)
            {
                index = 0;
            }

            return m_slots[index];
        }

        /**
         * Slots evaluation
         */

        public void evaluate()
        {
            // Calls evaluate on each slot in list order, slot 0 first.
            foreach (MediaSlot slot in m_slots)
            {
                slot.evaluate();
            }
        }

        /**
         * Slots start/stop
         */

        public void stop()
        {
            // Slots release their sources before the shared event handlers are stopped.
            clearSlots();

            foreach (MediaEventHandler eventHandler in m_eventHandlers)
            {
                eventHandler.stop();
            }
        }

        /**
         * Select Media file and Open them in the next free slot 
         */
        static System.Windows.Forms.OpenFileDialog m_openFileDlg = null;

        /// <summary>
        /// fromSlotId is a 0-based list index where the search for empty slots starts; the dialog
        /// and progress window run on the calling thread while files are opened on a background
        /// thread.
        /// </summary>
        public void selectMultipleMediaFiles(int fromSlotId, LE.View.IMainView view)
        {
            try
            {
                // The dialog is stored in a static field and reused, so its filter and last-used
                // state carry over between calls and between manager instances.
                m_openFileDlg = m_openFileDlg != null ? m_openFileDlg : new System.Windows.Forms.OpenFileDialog
                {
                    AddExtension = true,
                    Multiselect = true,
                    Filter = "All (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg, *.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif;*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg|" +
                             "Videos (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg)|*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg|" +
                             "Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif",
                    Title = "Select Multiple Media Files",
                    SupportMultiDottedExtensions = true
                };

                // Cancelling the dialog returns before any thread starts and without marking the
                // project modified.
                if (m_openFileDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Run batch add in thread

                WorkProgress progress = new WorkProgress();

                // A progress window is shown only when more than one file is selected; a single
                // file is opened while the caller waits on Join instead.
                WorkProgressForm progressForm = m_openFileDlg.FileNames.Length > 1 ? new WorkProgressForm(progress) : null;

                // A background thread does not keep the process alive on exit; FileNames is read
                // from the static dialog when the thread runs.
                System.Threading.Thread thread = new System.Threading.Thread(() => batchAddThread(fromSlotId, m_openFileDlg.FileNames, progress, view))
                {
                    IsBackground = true
                };
                thread.Start();

                // Wait
                if (progressForm != null)
                {
                    // Blocks modally while the worker thread runs and reports through the shared
                    // WorkProgress.
                    progressForm.ShowDialog();
                }
                else
                {
                    // With one file, the calling thread blocks here until batchAddThread returns.
                    thread.Join();
                }

                // Warnings collected by the worker are shown only when the user did not cancel.
                if (progress.Warnings.Count > 0 && !progress.IsCancelled)
                {
                    WarningsWindow warnDlg = new WarningsWindow("Some media cannot be used", progress.Warnings);
                    warnDlg.ShowDialog();
                }

                // Called after the wait above, so the flag is set only once loading has completed
                // or the progress window has closed.
                view.forceIsProjectModified();   // (set modified flag after the thread has completed)
            }
            catch (Exception e)
            {
                view.EventHandler.onError("Error selecting media files", e);
            }
        }

        /// <summary>
        /// Walks slots upward from fromSlotId and fills only those with no source, in the order the
        /// files were selected; occupied slots are skipped and keep their media.
        /// </summary>
        private void batchAddThread(int fromSlotId, string[] files, WorkProgress progress, LE.View.IMainView view)
        {
            try
            {
                int i = 0;

                // Stops when either the slots or the files run out; for example fromSlotId 97 with
                // 5 files and slots 97 and 98 empty places 2 files and leaves 3.
                for (int j = fromSlotId; j < NbSlots && i < files.Length; j++)
                {
                    MediaSlot slot = getSlot(j);

                    if (slot.Source == null)
                    {
                        progress.SubTitle = "Opening " + files[i] + "...";
                        // The percentage is based on files handled so far: the third of four files
                        // shows (2 / 4) * 100 = 50.
                        progress.Percent = (int)((double)i / files.Length * 100);

                        try
                        {
                            // The full path is passed as both the path and the display name.
                            slot.setSourceFromPath(files[i], files[i]);
                        }
                        catch (Exception e)
                        {
                            progress.logWarning("Unable to open file " + files[i] + ". " + e.Message);
                        }

                        // The file counter advances after each attempt, whether or not the open
                        // succeeded.
                        i++;
                    }
                }

                string message = "";

                // Files never given a slot because no empty slot was left at or after fromSlotId.
                int remainingFilesCount = files.Length - i;
                if (remainingFilesCount > 0)
                {
                    message = String.Format("The library is full and {0} {1} couldn't be added.",
                                             remainingFilesCount, ViewConstants.pluralize("file", remainingFilesCount));
                }

                // Reports the count of files taken and, when the slots ran out, how many were left
                // over.
                view.EventHandler.onInfo(String.Format("{0} {1} added", i, ViewConstants.pluralize("file", i)), message);
            }
            catch (Exception e)
            {
                view.EventHandler.onError("Error opening media", e);
            }

            // Reached after either the try or the catch branch, so the progress is ended even when
            // the batch fails.
            progress.end();
        }

        /**
         * Other
         */

        /** 
         * Don't hold the source file handle so the media can be moved or deleted while the software is running.
         */
        public void clearSlots()
        {
            // Each slot is cleared on its own; an exception from one slot is ignored so the
            // remaining slots are still cleared.
            foreach (MediaSlot slot in m_slots)
            {
                try
                {
                    slot.Source = null;
                }
                catch
                {
                }
            }
        }

        /**
         * Copy files that are not in the destination directory to it
         */
        public void consolidate(string destDir, WorkProgress progress, out int nbMediaConsolidated)
        {
            // Copies every existing media file that is not already in destDir into it, then points
            // its slot at the copy.
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Normalised form compared against each media folder, so case, relative segments and
            // trailing separators do not count as differences.
            string normalizedDestDir = normalizePath(destDir);

            List<MediaSlot> mediaToCopy = new List<MediaSlot>();

            foreach (MediaSlot slot in m_slots)
            {
                // Selects slots with a source whose FilePath is an existing file in a different
                // folder; sources whose path is not an existing file are skipped by File.Exists.
                if (slot.Source != null && File.Exists(slot.Source.FilePath) && normalizePath(Path.GetDirectoryName(slot.Source.FilePath)) != normalizedDestDir)
                {
                    mediaToCopy.Add(slot);
                }
            }

            int i = 0;

            foreach (MediaSlot slot in mediaToCopy)
            {
                if (progress.IsCancelled)
                {
                    break;
                }

                string srcPath = slot.Source.FilePath;

                progress.SubTitle = "Copying " + srcPath + "...";
                // Set before each copy, so with 4 files it shows 0, 25, 50, 75.
                progress.setPercent(((int)((double)i / mediaToCopy.Count * 100.0)));

                try
                {
                    // The copy keeps the source file name unless a file with that name is already
                    // in destDir.
                    string destPath = Path.Combine(destDir, Path.GetFileName(srcPath));

                    if (File.Exists(destPath))
                    {
                        // On a name clash a unique name is built from the base name and extension,
                        // so an existing file is never overwritten.
                        destPath = ViewConstants.findUniqueFileName(destDir, Path.GetFileNameWithoutExtension(srcPath), Path.GetExtension(srcPath));
                    }

                    File.Copy(slot.Source.FilePath, destPath);
                    // The slot is reloaded from the copy while keeping its display name, so a
                    // later save stores the new location.
                    slot.setSourceFromPath(destPath, slot.Source.Name);
                }
                catch (Exception e)
                {
                    // A failed copy is logged and the loop moves on; the slot keeps its original
                    // path.
                    progress.logWarning("Unable to copy file " + slot.Source.FilePath + ". " + e.Message);
                }

                i++;
            }

            // This is the number of slots selected before copying began, so it also counts failed
            // copies and any skipped by a cancel.
            nbMediaConsolidated = mediaToCopy.Count;
        }

        /// <summary>
        /// Makes paths comparable: for example "c:\Proj\Media\" becomes "C:\PROJ\MEDIA", taking the
        /// local path through Uri, resolving it to a full path, trimming trailing separators and
        /// upper-casing it.
        /// </summary>
        public static string normalizePath(string path)
        {
            // Thanks to https://stackoverflow.com/questions/7528174/path-compare-and-standardise-c-sharp
            return Path.GetFullPath(new Uri(path).LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }

        /**
         * Media.hue(mediaId,[regionId]) function
         */
        public class GetMediaHueFunction : MTPARSERCOMLib.IMTFunction
        {
            /// <summary>
            /// Each function class keeps the manager it was built with and reads slots through it
            /// on every call; isConstant returns 0, so results are not fixed.
            /// </summary>
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaHueFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            /// <summary>
            /// Only the overload that matches getNbArgs (two arguments) has a body; the other arity
            /// overloads throw.
            /// </summary>
            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }
            public double evaluate1(double arg) { throw new Exception("The method or operation is not implemented."); }

            public double evaluate2(double slotId, double regionId)
            {
                // The cast below truncates fractional ids, so 2.7 becomes 1.7 after the decrement
                // and then slot index 1.
                slotId--;   // track slot ids for user start from 1
                regionId--;

                // Out-of-range regions return 0 rather than throwing.
                if (regionId < 0 || regionId >= NB_MEDIA_REGION)
                {
                    return 0;
                }

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // h is divided by 3.6, so an h of 180 returns 50 and an h of 360 returns 100.
                return (m_manager.getSlot((int)slotId).getRegionColor((int)(regionId)).h) / 3.6;
            }

            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            /// <summary>
            /// The ranges in the text come from the constants, so they follow any change to
            /// NB_SLOTS or NB_MEDIA_REGION.
            /// </summary>
            public string getDescription() { return string.Format("Get the hue of a media region or the overall if not specified. MediaId from 1 to {0}. RegionId from 1 to {1}", NB_SLOTS, NB_MEDIA_REGION); }
            public string getHelpString() { return "media.hue(mediaId, [regionId])"; }
            public int getNbArgs() { return 2; }
            public string getSymbol() { return "media.hue"; }
        }

        /**
         * Media.intensity(mediaId,[regionId]) function
         */
        public class GetMediaIntensityFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaIntensityFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }
            public double evaluate1(double arg) { throw new Exception("The method or operation is not implemented."); }

            /// <summary>
            /// Same id and region handling as the hue function, but returns intensity.
            /// </summary>
            public double evaluate2(double slotId, double regionId)
            {
                slotId--;   // track slot ids for user start from 1
                regionId--;

                if (regionId < 0 || regionId >= NB_MEDIA_REGION)
                {
                    return 0;
                }

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // Intensity is scaled by 100, so an i of 0.25 returns 25.
                return (m_manager.getSlot((int)slotId).getRegionColor((int)(regionId)).i) * 100;
            }

            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the intensity of a media region or the overall if not specified. MediaId from 1 to {0}. RegionId from 1 to {1}", NB_SLOTS, NB_MEDIA_REGION); }
            public string getHelpString() { return "media.intensity(mediaId, [regionId])"; }
            public int getNbArgs() { return 2; }
            public string getSymbol() { return "media.intensity"; }
        }

        /**
         * Media.saturation(mediaId,[regionId]) function
         */
        public class GetMediaSaturationFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaSaturationFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }
            public double evaluate1(double arg) { throw new Exception("The method or operation is not implemented."); }

            /// <summary>
            /// Same id and region handling as the hue function, but returns saturation.
            /// </summary>
            public double evaluate2(double slotId, double regionId)
            {
                slotId--;   // track slot ids for user start from 1
                regionId--;

                if (regionId < 0 || regionId >= NB_MEDIA_REGION)
                {
                    return 0;
                }

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // Saturation is scaled by 100, so an s of 0.6 returns 60.
                return (m_manager.getSlot((int)slotId).getRegionColor((int)(regionId)).s) * 100;
            }

            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the saturation of a media region or the overall if not specified. MediaId from 1 to {0}. RegionId from 1 to {1}", NB_SLOTS, NB_MEDIA_REGION); }
            public string getHelpString() { return "media.saturation(mediaId, [regionId])"; }
            public int getNbArgs() { return 2; }
            public string getSymbol() { return "media.saturation"; }
        }

        /**
         * Media.hue(mediaId) function
         */
        public class GetOverallMediaHueFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetOverallMediaHueFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // Reads the slot's overall colour instead of a region, using the same 3.6 divisor
                // as the region hue.
                return (m_manager.getSlot((int)slotId).OverallColor.h) / 3.6;
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the overall hue of a media. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.hue(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.hue"; }
        }

        /**
         * Media.intensity(mediaId) function
         */
        public class GetOverallMediaIntensityFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetOverallMediaIntensityFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // The same 100 scaling as the region form: an overall i of 0.5 returns 50.
                return (m_manager.getSlot((int)slotId).OverallColor.i) * 100;
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the overall intensity of a media. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.intensity(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.intensity"; }
        }

        /**
         * Media.saturation(mediaId) function
         */
        public class GetOverallMediaSaturationFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetOverallMediaSaturationFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // The same 100 scaling as the region form, applied to the overall colour.
                return (m_manager.getSlot((int)slotId).OverallColor.s) * 100;
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the overall saturation of a media region. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.saturation(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.saturation"; }
        }

        /**
         * Media.position(mediaId) function
         */
        public class GetMediaPositionFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaPositionFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                // Returns the play head as a percent of the duration, or 0 when the slot is empty.
                MediaSource source = m_manager.getSlot((int)slotId).Source;
                // The positive-duration check stops division by zero for sources that report no
                // length.
                if (source != null && source.DurationMs > 0)
                {
                    // For example 15000 ms into a 60000 ms media gives 15000 / 60000 * 100 = 25.
                    return ((double)source.PositionMs / (double)source.DurationMs) * 100;
                }
                else
                {
                    return 0;
                }
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the play head position in percent of a media. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.position(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.position"; }
        }

        /**
         * Media.time(mediaId) function
         */
        public class GetMediaTimeFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaTimeFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                MediaSource source = m_manager.getSlot((int)slotId).Source;
                if (source != null)
                {
                    // Milliseconds are converted to seconds: 2500 ms returns 2.5.
                    return source.PositionMs / 1000.0;
                }
                else
                {
                    return 0;
                }
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the playback time in seconds of a media. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.time(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.time"; }
        }

        /**
         * Media.seek(mediaId, time) function
         */
        public class SetMediaTimeFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public SetMediaTimeFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }
            /// <summary>
            /// The one-argument form does nothing and returns 0.
            /// </summary>
            public double evaluate1(double slotId) { return 0; }

            public double evaluate2(double slotId, double position)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    // An out-of-range id does nothing, but the requested time is still returned as
                    // the value of the expression.
                    return position;
                }

                MediaSource source = m_manager.getSlot((int)slotId).Source;
                // Only video sources can be moved; for any other source type the call does
                // nothing.
                if (source is VideoMediaSource)
                {
                    VideoMediaSource videoMediaSource = (VideoMediaSource)source;
                    // Seconds are converted to whole milliseconds: 2.5 becomes 2500 and 1.0004
                    // becomes 1000.
                    videoMediaSource.PositionMs = (int)(position * 1000.0);
                }

                return position;
            }

            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Set the playback position of a media in seconds (millisecond precision). MediaId from 1 to {0}. Only works with media of type video.", NB_SLOTS); }
            public string getHelpString() { return "media.seek(mediaId, time)"; }
            public int getNbArgs() { return 2; }
            public string getSymbol() { return "media.seek"; }
        }

        /**
         * Media.playMode(mediaId, autoLoop, rewindOnRestart) function
         */
        public class SetMediaModeFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public SetMediaModeFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }
            /// <summary>
            /// The one-argument form does nothing and returns 0.
            /// </summary>
            public double evaluate1(double slotId) { return 0; }

            /// <summary>
            /// Each nonzero argument means true; the value returned is always the rewindOnRestart
            /// argument, whether or not a video was changed.
            /// </summary>
            public double evaluate3(double slotId, double autoLoop, double rewindOnRestart)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return rewindOnRestart;
                }

                MediaSource source = m_manager.getSlot((int)slotId).Source;
                if (source is VideoMediaSource)
                {
                    VideoMediaSource videoMediaSource = (VideoMediaSource)source;
                    // Both flags are set together, so calling this with autoLoop 1 and
                    // rewindOnRestart 0 turns looping on and rewinding off in one step.
                    videoMediaSource.AutoLoop = autoLoop != 0;
                    videoMediaSource.RewindOnRestart = rewindOnRestart != 0;
                }

                return rewindOnRestart;
            }

            public double evaluate2(double arg, double arg2) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Set the media playback mode. AutoLoop to restart from the beginning after reaching the end. RewindOnRestart to always start playing from the beginning after stopping and starting the video. A value different than 0 means yes, 0 means no. MediaId from 1 to {0}. Only works with media of type video.", NB_SLOTS); }
            public string getHelpString() { return "media.playMode(mediaId, autoLoop, rewindOnRestart)"; }
            public int getNbArgs() { return 3; }
            public string getSymbol() { return "media.playmode"; }
        }

        /**
         * Media.length(mediaId) function
         */
        public class GetMediaLengthFunction : MTPARSERCOMLib.IMTFunction
        {
            private MediaManager m_manager;
            public int isConstant() { return 0; }

            public GetMediaLengthFunction(MediaManager manager)
            {
                m_manager = manager;
            }

            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate0() { throw new Exception("The method or operation is not implemented."); }

            public double evaluate1(double slotId)
            {
                slotId--;   // track slot ids for user start from 1

                if (slotId < 0 || slotId >= m_manager.NbSlots)
                {
                    return 0;
                }

                MediaSource source = m_manager.getSlot((int)slotId).Source;
                if (source != null)
                {
                    // The duration is converted to seconds: 90500 ms returns 90.5, and an empty
                    // slot returns 0.
                    return source.DurationMs / 1000.0;
                }
                else
                {
                    return 0;
                }
            }

            public double evaluate2(double slotId, double regionId) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return string.Format("Get the total duration in seconds of a media. MediaId from 1 to {0}.", NB_SLOTS); }
            public string getHelpString() { return "media.length(mediaId)"; }
            public int getNbArgs() { return 1; }
            public string getSymbol() { return "media.length"; }
        }
    }
}
