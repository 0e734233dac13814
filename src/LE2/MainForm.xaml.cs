/*
 * The main window's code-behind reads the command-line switches, builds a ConsoleViewManager
 * around the central editor control, and hands the manager's console to each panel. It then either
 * reopens the first recent project or starts a new one. Nearly every menu handler and IMainView
 * member passes straight to the manager, to CommandKeeper or to the editor control. The window
 * itself only keeps the registered UI commands, their key bindings and the formulas browser
 * window. Keys go first through KeyboardHandler in PreviewKeyDown; keys the focused controls leave
 * unhandled reach handleShortcutKey, which tries the fixed Ctrl shortcuts before the registered
 * commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model;
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using LE.View;
using LE2.Controller.Command;
using LE2.Model.Grid;
using LE2.Model.Licence;
using LE2.View;
using LE2.View.Console;
using LE2.View.Help;
using LE2.View.Licence;

namespace LE2
{
    /// <summary>
    /// The main window: the central editor (OverallControl), the panels shown over it (patch, fixture templates,
    /// configuration, media, palette), the status bar and notifications, and the menus that reach every job through the
    /// ConsoleViewManager. Started with -loadLastProject it opens the last project; -minimized starts minimized;
    /// -locked starts with the menus and panels locked (the editor can't be changed).
    /// </summary>
    public partial class MainForm : Window, IMainView
    {
        public const string BUY_LICENCE_URL = "https://www.jalromex.example/buy";

        /// <summary>
        /// Created in the constructor before any panel is set up, because every panel setup below
        /// reads its Console.
        /// </summary>
        private readonly ConsoleViewManager m_manager;
        /// <summary>
        /// Kept in registration order; handleShortcutKey runs the first matching command, so an
        /// earlier registration wins for a shared gesture.
        /// </summary>
        private readonly List<UICommand> m_uiCommands = new List<UICommand>();
        /// <summary>
        /// Holds an entry only for commands that have a KeyGesture, so unregisterUICommand can find
        /// and remove the matching window binding.
        /// </summary>
        private readonly Dictionary<UICommand, InputBinding> m_bindings = new Dictionary<UICommand, InputBinding>();
        /// <summary>
        /// Returned by EventHandler while the manager or its console is still null, so callers can
        /// report events without checking for null.
        /// </summary>
        private readonly ApplicationEventHandler m_nullEventHandler = new NullApplicationEventHandler();
        private readonly bool m_loadLastProject, m_locked;

        public MainForm()
        {
            InitializeComponent();
            // The switches are matched by exact, case-sensitive comparison against each argument;
            // the first element is the program path.
            string[] args = Environment.GetCommandLineArgs();
            m_loadLastProject = args.Contains("-loadLastProject");
            m_locked = args.Contains("-locked");
            if (args.Contains("-minimized")) WindowState = WindowState.Minimized;

            m_manager = new ConsoleViewManager(this, overallControl);
            // Subscribes on every console the manager creates. BeginInvoke queues the notification
            // update on the UI thread, so events raised on other threads can still set it.
            m_manager.ConsoleCreated += console => console.EventHandler.Event += desc => Dispatcher.BeginInvoke(new Action(() => notification.Event = desc));
            // Must run before the panel setup below, which reads m_manager.Console.
            m_manager.start();
            statusControl.setup(this, overallControl.ConsoleViewModel);
            patchPanel.Console = overallControl.ConsoleViewModel;
            fixtureEditor.setup(this, m_manager.Console.Registrar.FixtureLibrary);
            configPanel.setConsole(this, m_manager.Console);
            mediaLibrary.init(this, m_manager.Console.MediaManager);
            colorPalette.init(this, m_manager.Console);
            // Disables input to the whole window, the editor as well as the menus; nothing in this
            // class enables it again.
            if (m_locked) IsEnabled = false;

            // Reopens only the most recent project (index 0), and only when the switch is set and
            // the list is not empty; otherwise a new project is created.
            if (m_loadLastProject && m_manager.RecentProjects.Count > 0) m_manager.load(m_manager.RecentProjects[0]);
            else m_manager.newProject();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            m_manager.onMainWindowLoaded();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // When quit returns false, the window stays open.
            if (!m_manager.quit(true)) e.Cancel = true;
        }

        #region IMainView

        public ApplicationEventHandler EventHandler
        {
            // Falls back to the null handler at any point where the manager or its console is
            // missing.
            get { return m_manager?.Console?.EventHandler ?? m_nullEventHandler; }
        }

        public Window MainWindow { get { return this; } }

        public KeyboardHandler KeyboardHandler { get; set; }

        public bool RunAtStartup
        {
            get { return m_manager.RunAtStartup; }
            set { m_manager.RunAtStartup = value; }
        }

        public ERunAtStartupMode RunAtStartupMode
        {
            get { return m_manager.RunAtStartupMode; }
            set { m_manager.RunAtStartupMode = value; }
        }

        public bool SaveBackups
        {
            get { return m_manager.SaveBackups; }
            set { m_manager.SaveBackups = value; }
        }

        public string BackupsDir
        {
            get { return m_manager.BackupsDir; }
            set { m_manager.BackupsDir = value; }
        }

        /// <summary>Shortcuts of the main window, also forwarded here by views that catch the keys themselves.</summary>
        public void handleShortcutKey(ModifierKeys modifiers, Key key)
        {
            // Compares modifiers exactly, so Ctrl+Shift+S does not count as Ctrl+S and goes on to
            // the command list instead.
            if (modifiers == ModifierKeys.Control)
            {
                switch (key)
                {
                    case Key.S: save(); return;
                    case Key.Z: CommandKeeper.undo(); return;
                    case Key.Y: CommandKeeper.redo(); return;
                    // Returns even when copying is not possible, so a registered command with the
                    // same gesture is never tried.
                    case Key.C: if (m_manager.canCopy()) m_manager.copyToClipboard(); return;
                    case Key.V: if (m_manager.canPaste()) m_manager.pasteFromClipboard(); return;
                    case Key.PageUp: showNeighbourGrid(-1); return;
                    case Key.PageDown: showNeighbourGrid(1); return;
                }
                // Ctrl+1 to Ctrl+9 map to indexes 0 to 8, and Ctrl+0 maps to 9 (the tenth grid).
                // Other Ctrl keys fall through to the registered commands.
                if (key >= Key.D0 && key <= Key.D9)
                {
                    showGridOfActiveGroup(key == Key.D0 ? 9 : key - Key.D1);
                    return;
                }
            }
            foreach (UICommand command in m_uiCommands)
            {
                // Commands whose CanExecute is false are skipped, so a later command with the same
                // gesture can still run.
                if (command.KeyGesture != null && command.KeyGesture.Key == key && command.KeyGesture.Modifiers == modifiers && command.CanExecute(null))
                {
                    command.Execute(null);
                    return;
                }
            }
        }

        private void showNeighbourGrid(int delta)
        {
            List<GridSimulation> grids = m_manager.Console.GridManager.Grids;
            if (grids.Count == 0) return;
            int index = grids.IndexOf(VisibleSimulation);
            // Wraps in both directions. With 3 grids at index 0 and delta -1, ((-1 % 3) + 3) % 3 =
            // 2, the last grid. If the visible grid is not in the list, IndexOf gives -1, and
            // PageDown then shows grid 0.
            VisibleSimulation = grids[((index + delta) % grids.Count + grids.Count) % grids.Count];
        }

        private void showGridOfActiveGroup(int index)
        {
            // Uses the group of the grid on screen, or the root group when no grid is visible.
            GridGroup group = VisibleSimulation?.Group ?? m_manager.Console.GridManager.RootGroup;
            // An index past the group's grid count is ignored.
            if (index < group.Grids.Count) VisibleSimulation = group.Grids[index];
        }

        public void save() { m_manager.save(); }
        public void load(string path) { m_manager.load(path); }
        public void quit() { Close(); }
        public void checkForUpdate() { m_manager.checkForUpdate(); }
        /// <summary>
        /// Sets the modified flag directly, without recording a command.
        /// </summary>
        public void forceIsProjectModified() { CommandKeeper.IsModified = true; }

        public void import(EImportType importType)
        {
            string path = m_manager.showOpenDialog("Import from another project");
            // An empty path means the dialog was cancelled.
            if (path == "") return;
            switch (importType)
            {
                case EImportType.grids: importGrids(path); break;
                // The three patch modes differ only in the two flags: replace sets the first,
                // add-new sets the second, and plain add sets neither.
                case EImportType.patchReplace: m_manager.importPatch(path, true, false); break;
                case EImportType.patchAdd: m_manager.importPatch(path, false, false); break;
                case EImportType.patchAddNew: m_manager.importPatch(path, false, true); break;
                case EImportType.artnet: m_manager.importArtNET(path); break;
                case EImportType.sacn: m_manager.importACN(path); break;
                case EImportType.kinetV1: m_manager.importKiNETV1(path); break;
                case EImportType.kinetV2: m_manager.importKiNETV2(path); break;
                case EImportType.colorpalette: m_manager.importColorPalette(path); break;
                case EImportType.media: m_manager.importMedia(path); break;
                case EImportType.sliders: m_manager.importSliders(path); break;
                case EImportType.oscin: m_manager.importOSCIN(path); break;
                case EImportType.oscout: m_manager.importOSCOut(path); break;
            }
        }

        /// <summary>Picks a grid or a group of another project and copies it into the root group.</summary>
        private void importGrids(string path)
        {
            GridTreeImport tree = m_manager.loadGridTreeImport(path);
            if (tree == null) return;
            var window = new LE2.View.Grid.Import.ImportWindow(tree) { Owner = this };
            // ShowDialog returns a nullable bool; anything but true, including closing the window,
            // cancels the import.
            if (window.ShowDialog() != true) return;
            GridManager grids = m_manager.Console.GridManager;
            // A selected grid takes precedence over a selected group. Either one is copied into
            // the root group, and a grid keeps its original name. The progress callback is passed
            // through to the import.
            ViewConstants.executeNowOrInThread(true, progress =>
            {
                if (window.SelectedGrid != null) grids.import(window.SelectedGrid, grids.RootGroup, window.SelectedGrid.name, progress);
                else if (window.SelectedGroup != null) grids.import(window.SelectedGroup, grids.RootGroup, progress);
            });
            // Marks the project changed once the import call returns.
            forceIsProjectModified();
        }

        public void openWebLink(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the link in the default handler; without it,
                // starting a URL as a process fails on .NET Core and later.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // The failure is reported through the event handler instead of being thrown to the
                // menu.
                EventHandler.onError("Unable to open " + url, e);
            }
        }

        public void openBuyLicense() { openWebLink(BUY_LICENCE_URL); }

        public void showLicenseWindow()
        {
            new LicenceWindow(m_manager.LicenceManager, this).ShowDialog();
        }

        public List<string> RecentProjects { get { return m_manager.RecentProjects; } }

        public bool AutoCheckForUpdate
        {
            get { return m_manager.AutoCheckForUpdate; }
            set { m_manager.AutoCheckForUpdate = value; }
        }

        /// <summary>Lists the functions and variables the formula can use.</summary>
        public void showFormulaIndex(BaseFormula formula)
        {
            var index = new FormulaIndexControl();
            index.setFormula(formula, this);
            // Modeless and owned by the main window, so it stays above it while the editor stays
            // usable.
            new Window { Title = "Formula index", Content = index, Owner = this, Width = 640, Height = 720 }.Show();
            // Focus is set after Show, once the control belongs to a shown window.
            index.setFocus();
        }

        /// <summary>The formula editor takes the whole height of the editor panel when expanded.</summary>
        public void setFormulaEditorExpanded(bool isExpanded)
        {
            overallControl.setFormulaEditorExpanded(isExpanded);
        }

        public bool PatchFormVisible { get { return isShown(patchPanel); } set { show(patchPanel, value); } }
        public bool FixtureFormVisible { get { return isShown(fixtureEditor); } set { show(fixtureEditor, value); } }
        public bool ConfigFormVisible { get { return isShown(configPanel); } set { show(configPanel, value); } }
        public bool MediaLibraryVisible { get { return isShown(mediaLibrary); } set { show(mediaLibrary, value); } }
        public bool ColorPaletteVisible { get { return isShown(colorPalette); } set { show(colorPalette, value); } }

        /// <summary>
        /// Hidden counts as not shown, the same as Collapsed.
        /// </summary>
        private static bool isShown(UIElement panel) { return panel.Visibility == Visibility.Visible; }

        private static void show(UIElement panel, bool visible)
        {
            // Collapsed rather than Hidden, so a closed panel gives its layout space back.
            panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool GridNoteVisible
        {
            get { return overallControl.GridNoteVisible; }
            set { overallControl.GridNoteVisible = value; }
        }

        public bool GridOverviewFormVisible
        {
            get { return overallControl.GridOverviewFormVisible; }
            set { overallControl.GridOverviewFormVisible = value; }
        }

        private LE2.View.Grid.GridList.FormulasBrowserWindow m_formulasBrowser;

        public bool FormulaStatusFormVisible
        {
            // Visibility is tracked only by whether the browser window exists.
            get { return m_formulasBrowser != null; }
            set
            {
                // Setting the current value does nothing, so no second window is opened and Close
                // is never called on null.
                if (value == FormulaStatusFormVisible) return;
                if (value)
                {
                    m_formulasBrowser = new LE2.View.Grid.GridList.FormulasBrowserWindow(overallControl) { Owner = this };
                    // Clears the field however the window is closed, by the user or by this
                    // setter, so the getter reports false afterwards.
                    m_formulasBrowser.Closed += (s, e) => m_formulasBrowser = null;
                    m_formulasBrowser.Show();
                }
                else m_formulasBrowser.Close();
            }
        }

        public LicenceManager LicenceManager { get { return m_manager.LicenceManager; } }

        public void createNewFixtureTemplate()
        {
            // Shows the panel first, so the new template is created in a visible editor.
            FixtureFormVisible = true;
            fixtureEditor.newTemplate();
        }

        public void editFixtureTemplate(FixtureTemplateDescriptor desc)
        {
            FixtureFormVisible = true;
            fixtureEditor.load(desc);
        }

        public List<UICommand> UICommands { get { return m_uiCommands; } }

        public void registerUICommand(UICommand command)
        {
            m_uiCommands.Add(command);
            // Commands without a gesture stay in the list for menus, but get no window binding;
            // handleShortcutKey skips them too.
            if (command.KeyGesture == null) return;
            var binding = new InputBinding(command, command.KeyGesture);
            m_bindings[command] = binding;
            InputBindings.Add(binding);
        }

        public void unregisterUICommand(string ownerID)
        {
            // ToList takes a snapshot, so commands can be removed from m_uiCommands inside the
            // loop.
            foreach (UICommand command in m_uiCommands.Where(c => c.OwnerID == ownerID).ToList())
            {
                m_uiCommands.Remove(command);
                if (m_bindings.TryGetValue(command, out InputBinding binding))
                {
                    InputBindings.Remove(binding);
                    m_bindings.Remove(command);
                }
            }
        }

        public GridSimulation VisibleSimulation
        {
            get { return overallControl.VisibleSimulation; }
            set { overallControl.VisibleSimulation = value; }
        }

        public ConsoleViewModel ConsoleViewModel { get { return overallControl.ConsoleViewModel; } }

        #endregion

        #region Keys and menus

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Preview runs before the focused control sees the key. When the handler claims it,
            // neither that control nor Window_KeyDown receives it.
            if (KeyboardHandler != null && KeyboardHandler.onKeyDown(e)) e.Handled = true;
        }

        /// <summary>The window's shortcuts, for keys that no focused control (text box, grid tree, formula box) took.</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Reads the current modifier state from the keyboard device, not from the event's key.
            handleShortcutKey(e.KeyboardDevice.Modifiers, e.Key);
        }

        private void newMenu_Click(object sender, RoutedEventArgs e) { m_manager.newProject(); }

        private void openMenu_Click(object sender, RoutedEventArgs e)
        {
            string path = m_manager.showOpenDialog("Open a project");
            // An empty path means the dialog was cancelled.
            if (path != "") load(path);
        }

        private void recentMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every opening, so the submenu always matches the manager's current list.
            recentMenu.Items.Clear();
            foreach (string path in RecentProjects)
            {
                var item = new MenuItem { Header = path };
                // Each lambda captures its own path, because a foreach variable is fresh on each
                // pass.
                item.Click += (s, a) => load(path);
                recentMenu.Items.Add(item);
            }
            // A disabled placeholder keeps the submenu from opening empty.
            if (recentMenu.Items.Count == 0) recentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
        }

        private void saveMenu_Click(object sender, RoutedEventArgs e) { save(); }
        private void saveAsMenu_Click(object sender, RoutedEventArgs e) { m_manager.showSaveDialog(); }

        /// <summary>
        /// The menu item's Tag must hold an EImportType member name exactly; Enum.Parse is
        /// case-sensitive and throws on any other text.
        /// </summary>
        private void importMenu_Click(object sender, RoutedEventArgs e)
        {
            import((EImportType)Enum.Parse(typeof(EImportType), (string)((MenuItem)sender).Tag));
        }

        private void quitMenu_Click(object sender, RoutedEventArgs e) { quit(); }

        private void editMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Availability is checked each time the menu opens, since copy and paste depend on the
            // current selection and clipboard.
            copyMenu.IsEnabled = m_manager.canCopy();
            pasteMenu.IsEnabled = m_manager.canPaste();
        }

        private void undoMenu_Click(object sender, RoutedEventArgs e) { CommandKeeper.undo(); }
        private void redoMenu_Click(object sender, RoutedEventArgs e) { CommandKeeper.redo(); }
        private void copyMenu_Click(object sender, RoutedEventArgs e) { m_manager.copyToClipboard(); }
        private void pasteMenu_Click(object sender, RoutedEventArgs e) { m_manager.pasteFromClipboard(); }
        private void patchMenu_Click(object sender, RoutedEventArgs e) { PatchFormVisible = !PatchFormVisible; }
        private void fixturesMenu_Click(object sender, RoutedEventArgs e) { FixtureFormVisible = !FixtureFormVisible; }
        private void configMenu_Click(object sender, RoutedEventArgs e) { ConfigFormVisible = !ConfigFormVisible; }
        private void mediaMenu_Click(object sender, RoutedEventArgs e) { MediaLibraryVisible = !MediaLibraryVisible; }
        private void paletteMenu_Click(object sender, RoutedEventArgs e) { ColorPaletteVisible = !ColorPaletteVisible; }
        private void notesMenu_Click(object sender, RoutedEventArgs e) { GridNoteVisible = !GridNoteVisible; }
        private void formulaStatusMenu_Click(object sender, RoutedEventArgs e) { FormulaStatusFormVisible = !FormulaStatusFormVisible; }
        private void overviewMenu_Click(object sender, RoutedEventArgs e) { GridOverviewFormVisible = !GridOverviewFormVisible; }
        /// <summary>
        /// The board sliders are toggled straight on the editor control; IMainView exposes no
        /// property for them.
        /// </summary>
        private void boardSlidersMenu_Click(object sender, RoutedEventArgs e) { overallControl.BoardSlidersVisible = !overallControl.BoardSlidersVisible; }
        private void newTemplateMenu_Click(object sender, RoutedEventArgs e) { createNewFixtureTemplate(); }

        private void runAtStartupMenu_Click(object sender, RoutedEventArgs e) { RunAtStartup = runAtStartupMenu.IsChecked; }

        private void runModeMenu_Click(object sender, RoutedEventArgs e)
        {
            // Makes the two modes exclusive. Clicking a checked "minimized" item unchecks "locked"
            // and selects minimized. Unchecking either item leaves both unchecked and selects
            // normal.
            bool minimized = sender == runMinimizedMenu && runMinimizedMenu.IsChecked;
            bool locked = sender == runLockedMenu && runLockedMenu.IsChecked;
            runMinimizedMenu.IsChecked = minimized;
            runLockedMenu.IsChecked = locked;
            RunAtStartupMode = minimized ? ERunAtStartupMode.minimized : locked ? ERunAtStartupMode.locked : ERunAtStartupMode.normal;
        }

        private void saveBackupsMenu_Click(object sender, RoutedEventArgs e) { SaveBackups = saveBackupsMenu.IsChecked; }

        private void backupsDirMenu_Click(object sender, RoutedEventArgs e)
        {
            // A null BackupsDir becomes an empty starting path. The WinForms dialog is disposed by
            // the using block.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = BackupsDir ?? "" })
            {
                // Only OK changes the folder; cancelling keeps the previous one.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) BackupsDir = dialog.SelectedPath;
            }
        }

        private void autoUpdateMenu_Click(object sender, RoutedEventArgs e) { AutoCheckForUpdate = autoUpdateMenu.IsChecked; }

        private void formulaIndexMenu_Click(object sender, RoutedEventArgs e)
        {
            // Uses the first BaseFormula of the visible grid, or the master intensity formula when
            // no grid is visible or the grid has none.
            BaseFormula formula = VisibleSimulation?.Formulas.OfType<BaseFormula>().FirstOrDefault() ?? m_manager.Console.MasterIntensityFormula;
            showFormulaIndex(formula);
        }

        private void checkUpdateMenu_Click(object sender, RoutedEventArgs e) { checkForUpdate(); }
        private void licenceMenu_Click(object sender, RoutedEventArgs e) { showLicenseWindow(); }
        private void buyMenu_Click(object sender, RoutedEventArgs e) { openBuyLicense(); }

        private void aboutMenu_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow(m_manager.Console.SystemInfo, m_manager.LicenceManager) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Each time the window is activated, the setting checkmarks are reloaded from the
        /// manager's current values, so the menus show the stored state.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            runAtStartupMenu.IsChecked = RunAtStartup;
            runMinimizedMenu.IsChecked = RunAtStartupMode == ERunAtStartupMode.minimized;
            runLockedMenu.IsChecked = RunAtStartupMode == ERunAtStartupMode.locked;
            saveBackupsMenu.IsChecked = SaveBackups;
            autoUpdateMenu.IsChecked = AutoCheckForUpdate;
        }

        #endregion
    }
}
