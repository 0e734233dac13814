/*
 * Hosts the grid editor: one grid view, the emitter and receptor panels, the grid list, the master
 * and board sliders and the formula editor, all wired together once Console is set.
 * VisibleSimulation picks the grid shown. Changing it or EditMode rebuilds the grid view's mouse
 * controller, and the selection, copy and paste members all go through that controller. Other
 * views reach the console view model, scrolling and the selected slider through this control. The
 * view manager drives its life cycle: afterLoaded, periodic refreshValues, reset for a new
 * project, and saving or loading the edit mode and panel visibility as XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using LE.Model;
using LE.View;
using LE2.Controller.Grid;
using LE2.Model.Grid;
using LE2.View.Board;
using LE2.View.Console;
using LE2.View.Grid.GridList;
using LE2.View.Grid.Monitor;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.View.Grid
{
    /// <summary>
    /// The central editor of the main window. It shows the visible grid in the grid view, with the panel of the item
    /// kind being edited (emitters or receptors, each with its mouse controller), the grid overview, the grid panel,
    /// the master and board sliders; it gives the other views the console's view model, the main view, the selection,
    /// the selected slider and the scrolling of the grid view.
    /// </summary>
    public partial class OverallControl : UserControl, KeyboardHandler
    {
        public delegate void VisibleSimulationChangeHandler();
        public event VisibleSimulationChangeHandler VisibleSimulationChange;
        public event GridListControl.ActiveGroupChangeHandler ActiveGroupChange;

        /// <summary>
        /// The single grid view, placed into gridContainer by the constructor. Every scroll, note
        /// and controller call below goes to this instance.
        /// </summary>
        private readonly GridSimulationControl m_gridControl = new GridSimulationControl(false);
        private IConsole m_console;
        private ConsoleViewModel m_consoleViewModel;
        private GridSimulation m_visibleSimulation;
        private FormulaSliderControl m_selectedSlider;
        private readonly FormulaInputModeBaseControl m_formulaEditor = new FormulaInputModeBaseControl();

        public OverallControl()
        {
            InitializeComponent();
            gridContainer.Child = m_gridControl;
            formulaPanel.Content = m_formulaEditor;
            // The grid view can ask for a mode change. Routing it through EditMode keeps the
            // panels' visibility and the controller in step with the view.
            m_gridControl.RequestChangeEditMode += mode => EditMode = mode;
            gridList.ActiveGroupChange += group => ActiveGroupChange?.Invoke(group);
        }

        /// <summary>The main window; set before Console.</summary>
        public IMainView MainView { get; set; }

        /// <summary>The model; setting it builds the console's view model, sets up every panel and shows the first grid.</summary>
        public IConsole Console
        {
            get { return m_console; }
            set
            {
                m_console = value;
                m_consoleViewModel = new ConsoleViewModel(value, this);
                // From here on the main window's keys come to this control; onKeyDown sets the
                // order in which its parts see them.
                MainView.KeyboardHandler = this;
                m_formulaEditor.init(value, MainView);
                emitterConfig.Console = value;
                emitterConfig.OverallControl = this;
                receptorConfig.OverallControl = this;
                receptorConfig.Console = m_consoleViewModel;
                gridConfig.init(this);
                gridList.OverallControl = this;
                masterIntensitySliderControl.Formula = value.MasterIntensityFormula;
                masterSpeedSliderControl.Formula = value.TimeMultiplierFormula;
                masterIntensitySliderControl.OnEnter += s => selectSlider(masterIntensitySliderControl);
                masterSpeedSliderControl.OnEnter += s => selectSlider(masterSpeedSliderControl);
                boardSlidersControl.init(value.BoardManager, this);
                // reset is queued on the control's dispatcher rather than run inside the event
                // handler, so it runs on the UI thread after the raiser returns.
                value.OnReset += (s, e) => Dispatcher.BeginInvoke(new System.Action(reset));
                // Shows the first grid at once, without waiting for a reset event.
                reset();
            }
        }

        public ConsoleViewModel ConsoleViewModel
        {
            get { return m_consoleViewModel; }
        }

        public GridListControl GridList
        {
            get { return gridList; }
        }

        /// <summary>The grid shown in the grid view and edited by the panels.</summary>
        public GridSimulation VisibleSimulation
        {
            get { return m_visibleSimulation; }
            set
            {
                // Setting the same grid rebuilds nothing and raises no VisibleSimulationChange.
                // reset works around this by clearing the field first.
                if (m_visibleSimulation == value) return;
                m_visibleSimulation = value;
                // The grid view and the receptor panel take the console's view model of the grid.
                // The emitter panel takes the model itself.
                GridSimulationViewModel viewModel = value == null ? null : m_consoleViewModel.GridManager.findGridViewModel(value);
                m_gridControl.Simulation = viewModel;
                // With no grid, the panels keep their last simulation; only the grid view and the
                // controller are cleared.
                if (value != null)
                {
                    emitterConfig.Simulation = value;
                    receptorConfig.Simulation = viewModel;
                }
                updateController();
                VisibleSimulationChange?.Invoke();
            }
        }

        public GridGroup ActiveGroup
        {
            get { return gridList.ActiveGroup; }
        }

        /// <summary>Emitters or receptors: the panel shown and the mouse controller of the grid view.</summary>
        public GridSimulationControl.EEditMode EditMode
        {
            get { return m_gridControl.EditMode; }
            set
            {
                m_gridControl.EditMode = value;
                emitterConfig.Visibility = value == GridSimulationControl.EEditMode.emitters ? Visibility.Visible : Visibility.Collapsed;
                receptorConfig.Visibility = value == GridSimulationControl.EEditMode.receptors ? Visibility.Visible : Visibility.Collapsed;
                updateController();
            }
        }

        private void updateController()
        {
            // Grid mode, or having no grid, leaves the view without a mouse controller; canCopy
            // and canPaste then return false. Otherwise a new controller of the mode's kind is
            // built on each call.
            if (m_visibleSimulation == null || EditMode == GridSimulationControl.EEditMode.grid) m_gridControl.Controller = null;
            else if (EditMode == GridSimulationControl.EEditMode.emitters) m_gridControl.Controller = new EmitterGridSimulationController(m_visibleSimulation, m_gridControl, emitterConfig);
            else m_gridControl.Controller = new ReceptorGridSimulationController(m_visibleSimulation, m_gridControl, receptorConfig);
        }

        public bool GridOverviewFormVisible
        {
            get { return gridList.Visibility == Visibility.Visible; }
            set { gridList.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool GridNoteVisible
        {
            // False whenever no grid is shown, whatever the view's flag says. The setter ignores
            // values in that case too.
            get { return m_visibleSimulation != null && m_gridControl.IsNoteVisible; }
            set { if (m_visibleSimulation != null) m_gridControl.IsNoteVisible = value; }
        }

        public bool BoardSlidersVisible
        {
            get { return boardSlidersControl.Visibility == Visibility.Visible; }
            set { boardSlidersControl.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public List<Receptor> SelectedReceptors
        {
            get
            {
                // Only a receptor controller answers. In emitter or grid mode the getter returns a
                // new empty list and the setter does nothing.
                var controller = m_gridControl.Controller as BaseGridSimulationController<Receptor>;
                return controller != null ? controller.SelectedItems : new List<Receptor>();
            }
            set
            {
                var controller = m_gridControl.Controller as BaseGridSimulationController<Receptor>;
                if (controller != null) controller.SelectedItems = value;
            }
        }

        public List<Emitter> SelectedEmitters
        {
            set
            {
                // Same pattern for emitters: outside emitter mode, a selection that is set is
                // dropped.
                var controller = m_gridControl.Controller as BaseGridSimulationController<Emitter>;
                if (controller != null) controller.SelectedItems = value;
            }
        }

        /// <summary>The slider whose formula the user edits: the previous one is deselected.</summary>
        public void selectSlider(FormulaSliderControl slider)
        {
            // Selecting the current slider again does not deselect it. Passing null deselects the
            // previous slider and gives the formula editor null formulas.
            if (m_selectedSlider != null && m_selectedSlider != slider) m_selectedSlider.IsSelected = false;
            m_selectedSlider = slider;
            if (slider != null) slider.IsSelected = true;
            m_formulaEditor.Formulas = slider?.Formulas;
        }

        public IntPoint getBestPositionToInsertEmitter() { return m_gridControl.getBestPositionToInsertItem(); }
        public void scrollToEmitter(Emitter emitter) { m_gridControl.scrollToEmitter(emitter); }
        public void scrollToReceptor(Receptor receptor) { m_gridControl.scrollToReceptor(receptor); }
        public void scrollToNote(GridNote note, bool center) { m_gridControl.scrollToNote(note, center); }
        public void enterFixtureFillMode() { m_gridControl.enterFixtureFillMode(); }
        public void exitFixtureFillMode() { m_gridControl.exitFixtureFillMode(); }
        public void focusGrid() { m_gridControl.Focus(); }

        public void showGridMonitor()
        {
            // Opens a non-modal monitor on the view model the grid view holds at the time of the
            // call.
            new MonitorWindow(MainView) { Owner = MainView.MainWindow, Simulation = m_gridControl.Simulation }.Show();
        }

        public void showGridsUsingAttributes(Attribute[] attributes)
        {
            // A grid is listed when at least one of its receptors has an attribute in the array.
            // For example, with the array {A}, a grid whose receptors use only B is left out.
            var grids = m_consoleViewModel.GridManager.Grids.Where(g => g.Model.Receptors.Any(r => attributes.Contains(r.Attribute))).ToList();
            new LE2.View.Grid.GridList.GridsUsingAttributesBrowserWindow(this, grids, attributes) { Owner = MainView.MainWindow }.Show();
        }

        /// <summary>The formula editor takes the height of the editor when expanded.</summary>
        public void setFormulaEditorExpanded(bool isExpanded)
        {
            // Collapsing only hides the grid container, so the formula panel can take its space.
            gridContainer.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Keys of the editor: the formula editor's input modes, the emitter panel's shortcuts, then the grid view's arrows and pages.</summary>
        public bool onKeyDown(KeyEventArgs e)
        {
            // The formula editor is asked first and the grid view last, and the first handler that
            // returns true stops the rest. For example, a key used by the visible formula editor
            // never scrolls the grid.
            if (m_formulaEditor.IsVisible && m_formulaEditor.onKeyDown(e)) return true;
            if (emitterConfig.IsVisible && emitterConfig.onKeyDown(e)) return true;
            return m_gridControl.onKeyDown(e);
        }

        #region Life cycle (ConsoleViewManager)

        public void afterLoaded()
        {
            gridList.afterLoaded();
        }

        /// <summary>Every 40 ms: the values shown follow the model.</summary>
        public void refreshValues()
        {
            m_gridControl.refreshValues();
            // Hidden panels are skipped, so each tick refreshes only the panel of the current edit
            // mode.
            if (emitterConfig.IsVisible) emitterConfig.refreshValues();
            if (receptorConfig.IsVisible) receptorConfig.refreshValues();
            masterIntensitySliderControl.refreshValues();
            masterSpeedSliderControl.refreshValues();
            boardSlidersControl.refreshValues();
            m_formulaEditor.refreshValues();
        }

        /// <summary>A new or loaded project: the first grid is shown.</summary>
        public void reset()
        {
            List<GridSimulation> grids = m_console.GridManager.Grids;
            // Clearing the field first makes the setter run even when the first grid is already
            // shown, so the view and the controller are rebuilt for the new project.
            m_visibleSimulation = null;
            VisibleSimulation = grids.Count > 0 ? grids[0] : null;
            // After a reset the mode is emitters or receptors: grid mode becomes receptors, and
            // the other modes stay as they are.
            if (EditMode == GridSimulationControl.EEditMode.grid) EditMode = GridSimulationControl.EEditMode.receptors;
        }

        public void save(XmlNode view)
        {
            view.setChildValue("editMode", EditMode.ToString());
        }

        public void load(XmlNode view)
        {
            // A missing editMode child keeps the current mode, and a value that does not parse as
            // an EEditMode is ignored.
            string mode = view.getOptionalChildAsString("editMode", EditMode.ToString());
            GridSimulationControl.EEditMode editMode;
            if (System.Enum.TryParse(mode, out editMode)) EditMode = editMode;
        }

        public void savePreferences(XmlNode node)
        {
            node.setChildValue("gridOverviewVisible", GridOverviewFormVisible);
            node.setChildValue("boardSlidersVisible", BoardSlidersVisible);
        }

        public void loadPreferences(XmlNode node)
        {
            // Each preference falls back to the current visibility when its child is missing.
            GridOverviewFormVisible = node.getOptionalChildAsBool("gridOverviewVisible", GridOverviewFormVisible);
            BoardSlidersVisible = node.getOptionalChildAsBool("boardSlidersVisible", BoardSlidersVisible);
        }

        public bool canCopy() { return m_gridControl.Controller != null && m_gridControl.Controller.canCopy(); }
        public bool canPaste() { return m_gridControl.Controller != null && m_gridControl.Controller.canPaste(); }
        /// <summary>
        /// Expects canCopy to have returned true, since the controller is used without a null test.
        /// </summary>
        public void copyToClipboard() { m_gridControl.Controller.copyToClipboard(); }

        public void pasteFromClipboard()
        {
            // Paste casts to the concrete controller type, so only emitter and receptor
            // controllers paste; with no controller nothing happens.
            if (m_gridControl.Controller is EmitterGridSimulationController) ((EmitterGridSimulationController)m_gridControl.Controller).pasteFromClipboard();
            else if (m_gridControl.Controller is ReceptorGridSimulationController) ((ReceptorGridSimulationController)m_gridControl.Controller).pasteFromClipboard();
        }

        #endregion
    }
}
