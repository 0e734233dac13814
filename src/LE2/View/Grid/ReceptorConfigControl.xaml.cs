/*
 * A WPF panel with two jobs: it lets the user pick unused fixture attributes from a filterable,
 * sortable list and paint them onto a grid as receptors, and it edits the settings of the
 * receptors currently selected on that grid. A change of selection in the list runs
 * updateElementsVisibility, which switches fill mode on the OverallControl and picks the helper
 * panels to show. Placement goes through beginFillAtPos and fillAtPos, or fillArrayAt for array
 * modes. These walk the committed m_selectedAttributes snapshot with the shared
 * m_curSelectedItemIndexFillPos cursor and run add commands through CommandKeeper. Assigning
 * Receptors subscribes to the first receptor's change events and chooses one editor (range, color
 * palette, pan/tilt or output range), whose edits become commands on all selected receptors.
 * OverallControl has to be assigned before Console, because Console's setter ends in
 * updateElementsVisibility, which reads both.
 */
using LE.Controller.Command;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;
using static LE.View.ViewConstants;
using LE2.Controller.Command;
using LE2.Model;
using LE2.Model.ColorPalette;
using LE2.Model.Fixtures;
using LE2.Model.Grid;
using LE2.View.Fixtures;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LE2.View.Console;
using LE2.Controller.Command;                    
using static LE2.View.Grid.GridSimulationControl;
using LE2.View.Fixtures;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for ReceptorConfigControl.xaml
    /// </summary>
    public partial class ReceptorConfigControl : UserControl
    {
        /// <summary>
        /// Strategy for laying a multi-attribute selection onto the grid. BrushName names the XAML
        /// brush resource used for the combo icon, ParamName labels the size box, and
        /// enumerateFillPositions yields candidate cells starting from the clicked cell. Candidate
        /// cells may fall outside the grid; addNextSelectedAttributeOnTheGrid drops those and stops
        /// using up attributes once the cursor reaches the end of the selection.
        /// </summary>
        private abstract class ArrayMode
        {
            public abstract String BrushName { get; }
            public abstract String ParamName { get; }

            /// <summary>
            /// True for modes that place the whole selection in one click through fillArrayAt;
            /// IsInArrayFillMode combines this with having more than one attribute selected.
            /// </summary>
            public virtual bool IsAutoFillMode { get { return true; } }

            public abstract String ToolTip { get; }

            /// <summary>
            /// maxX and maxY are the last valid column and row (width - 1 and height - 1) as passed
            /// by fillArrayAt, and size is the line length after clamping by maxParamValue.
            /// </summary>
            public abstract IEnumerable<IntPoint> enumerateFillPositions(int x1, int y1, int maxX, int maxY, int size);

            /// <summary>
            /// Upper bound for the size box: fillArrayAt passes the grid width and height (counts,
            /// not last indices) and clamps lineWidthBtn.Value to this result, so row-based modes
            /// cap at the grid width.
            /// </summary>
            public virtual int maxParamValue(int maxX, int maxY) => maxX;
        }

        /// <summary>
        /// Not an auto-fill mode: attributes are placed one per cell as the user paints through
        /// fillAtPos, so its enumeration yields only the clicked cell.
        /// </summary>
        private class BrushArrayMode : ArrayMode
        {

            public override bool IsAutoFillMode { get { return false; } }

            public override string BrushName
            {
                get
                {
                    return "BrushArrayModeBrush";
                }
            }

            /// <summary>
            /// An empty ParamName hides the size box in favour of the one-at-a-time label, and
            /// arrayModeBox_SelectionChanged then skips moving focus to the size box.
            /// </summary>
            public override string ParamName { get { return String.Empty; } }

            public override string ToolTip
            {
                get
                {
                    return "Paint the grid with the selected attributes.";
                }
            }

            public override IEnumerable<IntPoint> enumerateFillPositions(int x, int y, int maxX, int maxY, int size)
            {
                yield return new IntPoint(x, y);
            }
        }

        /// <summary>
        /// Fills rows of size cells that all start at the clicked column, moving to the next lower
        /// row index after each row until row 0; maxX is not consulted, so cells past the right
        /// edge come out and are discarded later.
        /// </summary>
        private class LeftToRightFromTopArrayMode : ArrayMode
        {
            public override string BrushName
            {
                get
                {
                    return "LeftToRightFromTopArrayModeBrush";
                }
            }

            public override string ParamName { get { return "Width"; } }

            public override string ToolTip
            {
                get
                {
                    return "Paste attributes left to right, starting from the left at each line.";
                }
            }

            /// <summary>
            /// Example: x1 = 2, y1 = 5, size = 3 yields (2,5), (3,5), (4,5), then (2,4), (3,4),
            /// (4,4), and so on down to row 0; the sequence is long, but placement stops consuming
            /// attributes once the selection is used up.
            /// </summary>
            public override IEnumerable<IntPoint> enumerateFillPositions(int x1, int y1, int maxX, int maxY, int size)
            {
                for (int y = y1; y >= 0; y--)
                {
                    for (int x = x1; x < x1+size; x++)
                    {
                        yield return new IntPoint(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Serpentine version of the row fill: rows alternate direction, so each row begins under
        /// the cell where the previous row ended.
        /// </summary>
        private class LeftToRightAlternateFromTopArrayMode : ArrayMode
        {
            public override string BrushName
            {
                get
                {
                    return "LeftToRightAlternateFromTopArrayModeBrush";
                }
            }

            public override string ParamName { get { return "Width"; } }

            public override string ToolTip
            {
                get
                {
                    return "Paste attributes left to right then right to left.";
                }
            }

            public override IEnumerable<IntPoint> enumerateFillPositions(int x1, int y1, int maxX, int maxY, int size)
            {
                // incX flips sign on every row, so the first row (at y1) runs toward higher x, the
                // next toward lower x, and so on down to row 0.
                for (int incX = 1, y = y1; y >= 0; incX = -incX, y--)
                {
                    int lastX;
                    int x;

                    // lastX is always one step past the final cell in the current direction, so
                    // the != loop below covers exactly size cells either way. Example: x1 = 2,
                    // size = 3 runs 2, 3, 4 on forward rows (stopping at 5) and 4, 3, 2 on reverse
                    // rows (stopping at 1).
                    if (incX > 0)
                    {
                        lastX = x1 + size;
                        x = x1;
                    }
                    else
                    {
                        lastX = x1 - 1;
                        x = x1 + size - 1;
                    }

                    for (; x != lastX; x += incX)
                    {
                        yield return new IntPoint(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Column fill: each column holds size cells going up in y from y1, and columns advance
        /// from x1 to the last column, maxX, inclusive.
        /// </summary>
        private class BottomUpFromBottomArrayMode : ArrayMode
        {
            public override string BrushName
            {
                get
                {
                    return "BottomUpFromBottomArrayModeBrush";
                }
            }
            public override string ParamName { get { return "Height"; } }

            public override string ToolTip
            {
                get
                {
                    return "Paste attributes bottom to up, starting from bottom.";
                }
            }

            /// <summary>
            /// Column-based, so the size is capped by the grid height rather than the width.
            /// </summary>
            public override int maxParamValue(int maxX, int maxY) => maxY;

            /// <summary>
            /// Example: x1 = 1, y1 = 2, size = 2, maxX = 3 yields (1,2), (1,3), (2,2), (2,3),
            /// (3,2), (3,3); rows past the top edge are discarded by the later bounds check.
            /// </summary>
            public override IEnumerable<IntPoint> enumerateFillPositions(int x1, int y1, int maxX, int maxY, int size)
            {
                for (int x = x1; x <= maxX; x++)
                {
                    for (int y = y1; y < y1 + size; y++)
                    {
                        yield return new IntPoint(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Serpentine version of the column fill: columns alternate between increasing and
        /// decreasing y, from x1 to the last column.
        /// </summary>
        private class BottomUptAlternateFromBottomArrayMode : ArrayMode
        {
            public override string BrushName
            {
                get
                {
                    return "BottomUptAlternateFromBottomArrayModeBrush";
                }
            }
            public override string ParamName { get { return "Height"; } }

            public override string ToolTip
            {
                get
                {
                    return "Paste attributes from bottom to up and then from up to bottom.";
                }
            }

            public override int maxParamValue(int maxX, int maxY) => maxY;

            public override IEnumerable<IntPoint> enumerateFillPositions(int x1, int y1, int maxX, int maxY, int size)
            {
                // incY flips on every column; the first column runs from y1 upward in y, the next
                // back down from y1 + size - 1 to y1, and so on.
                for (int incY = 1, x = x1; x <= maxX; incY = -incY, x++)
                {
                    int lastY;
                    int y;

                    // As in the row serpentine, lastY sits one step past the final cell in the
                    // current direction. Example: y1 = 4, size = 2 gives 4, 5 and then 5, 4.
                    if (incY > 0)
                    {
                        lastY = y1 + size;
                        y = y1;
                    }
                    else
                    {
                        lastY = y1 - 1;
                        y = y1 + size - 1;
                    }

                    for (; y != lastY; y += incY)
                    {
                        yield return new IntPoint(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// The grid this one is linked to, looked up through GridManager; it is kept so its name
        /// and group-name handlers can be detached when Simulation is reassigned.
        /// </summary>
        private GridSimulationViewModel m_masterSimulation;
        /// <summary>
        /// Current array mode, set by arrayModeBox_SelectionChanged. The Simulation setter forces a
        /// combo selection, so this is set before updateElementsVisibility needs ParamName for a
        /// multi-selection.
        /// </summary>
        private ArrayMode m_arrayMode;
        /// <summary>
        /// While true, attributeList_SelectionChanged only resets the fill cursor. This lets many
        /// IsSelected flags change without each change re-running selection sync;
        /// endBulkUpdateSelection clears the flag and replays the handler once.
        /// </summary>
        private bool m_isBulkUpdatingSelection;
        private DataGridSort m_dataGridSort;
        private bool m_isInFillMode;
        /// <summary>
        /// Range command reused across rangeControl events while CanBeModified holds, so a
        /// continuous drag updates one command instead of creating many; Receptors resets it to
        /// null.
        /// </summary>
        private SetReceptorsRangeCommand m_receptorRangeCommand;
        /// <summary>
        /// Same reuse pattern as m_receptorRangeCommand, applied to pan/tilt cursor, offset and
        /// scale edits; Receptors resets it as well.
        /// </summary>
        private SetReceptorsPanTiltCommand m_receptorPanTiltCommand;
        private OverallControl m_overallControl;
        private GridSimulationViewModel m_simulation;
        private ConsoleViewModel m_console;
        /// <summary>
        /// Raised while this control pushes model values into its own widgets (hue shift, fades,
        /// super color, pan/tilt cursor) or runs a pan/tilt command, so the widgets' change
        /// handlers and the scale-change refresh do not react to those updates.
        /// </summary>
        private bool m_isCommandExecutionSuspended;
        /// <summary>
        /// Index into m_selectedAttributes of the next attribute to place. fillAtPos and
        /// addNextSelectedAttributeOnTheGrid advance it, and any list selection change resets it to
        /// 0.
        /// </summary>
        private int m_curSelectedItemIndexFillPos;
        /// <summary>
        /// Snapshot of the selected list rows in display order, refreshed by
        /// commitAndSortSelectedAttributesAsInTheOriginalList before each fill; fills read this
        /// snapshot, not the live selection.
        /// </summary>
        private List<AttributeViewModel> m_selectedAttributes = new List<AttributeViewModel>();
        /// <summary>
        /// Receptors under edit. The first entry (Receptor) decides which editor appears, supplies
        /// the displayed values and is the only one whose events are subscribed.
        /// </summary>
        private List<Receptor> m_receptors = new List<Receptor>();
        /// <summary>
        /// A single tooltip instance reused to show the "N attributes selected" hint over the list.
        /// </summary>
        private System.Windows.Controls.ToolTip m_attributeListToopTip = new System.Windows.Controls.ToolTip();

        public ReceptorConfigControl()
        {
            InitializeComponent();

            arrayBtn.ToolTip = "Array Mode\rCheck to paste all attributes at once as an array or line.";
            pasteAsArrayPanel.ToolTip = "Array Size\rNumber of attributes to paste on the same line or row.";

            // The list's selection, mouse and context-menu handlers drive all selection syncing
            // below.
            attributeList.SelectionChanged += attributeList_SelectionChanged;
            attributeList.MouseDoubleClick += attributeList_MouseDoubleClick;
            attributeList.PreviewMouseRightButtonUp += AttributeList_PreviewMouseRightButtonUp;
            attributeList.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;

            filterBox.FilterChanged += filterBox_FilterChanged;

            rangeControl.ValueChanged += rangeControl_ValueChanged;
            colorPaletteControl.SelectionChanged += colorPaletteControl_SelectionChanged;
            outputRangeControl.SelectionChanged += OutputRangeControl_SelectionChanged;
            panTiltControl.PositionChanged += PanTiltControl_PositionChanged;
            panTiltControl.OffsetPressed += PanTiltControl_OffsetPressed;
            panTiltControl.ScalePressed += PanTiltControl_ScalePressed;

            invertedBox.Click += invertedBox_Click;
            isRelativeBox.Click += IsRelativeBox_Click;
            hueShiftBox.SelectionChanged += hueShiftBox_SelectionChanged;
            showColorPaletteBtn.Click += showColorPaletteBtn_Click;
            fadeInBox.SelectionChanged += FadeInBox_SelectionChanged;
            fadeInUpDownBtn.ValueChanged += FadeInUpDownBtn_ValueChanged;
            fadeOutBox.SelectionChanged += FadeOutBox_SelectionChanged;
            fadeOutUpDownBtn.ValueChanged += FadeOutUpDownBtn_ValueChanged;
            addFixturesBtn.Click += addFixturesBtn_Click;
            gotoMasterBtn.Click += gotoMasterBtn_Click;
            unlinkMasterBtn.Click += unlinkMasterBtn_Click;
            unlinkMasterValuesBtn.Click += UnlinkMasterValuesBtn_Click;

            arrayBtn.Click += arrayBtn_Click;
            arrayModeBox.SelectionChanged += arrayModeBox_SelectionChanged;

            // Initial array size; fillArrayAt clamps it to the grid width or height, so a large
            // default means "fill the whole line".
            lineWidthBtn.Value = 99;

            // Populates arrayModeBox. It uses FindResource and named elements, so it must come
            // after InitializeComponent.
            initArrayModes();

            ViewConstants.configureInstantValueToolTip(attributeList);
            ToolTipService.SetPlacement(attributeList, PlacementMode.Left);

            attributeList.MouseLeave += attributeList_MouseLeave;
            attributeList.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Extended;

            selectAllBtn.Click += selectAllBtn_Click;
            deselectAllBtn.Click += deselectAllBtn_Click;

            // Configures column 1 as the initial sort plus follow-up sort columns for each column,
            // then restores the sort state onto attributeList.
            m_dataGridSort = new DataGridSort(attributeList, 1);
            m_dataGridSort.setSecondSortOrderColumn(0, 2);
            m_dataGridSort.setSecondSortOrderColumn(1, 2);
            m_dataGridSort.setThirdSortOrderColumn(1, 3);
            m_dataGridSort.setSecondSortOrderColumn(2, 3);
            m_dataGridSort.setSecondSortOrderColumn(3, 2);
            m_dataGridSort.restore(attributeList);
        }

        /// <summary>
        /// Lets the host save and restore column widths. The getter yields each column's numeric
        /// DataGridLength value; the setter applies widths by position and ignores any values
        /// beyond the column count.
        /// </summary>
        public IEnumerable<double> AttributeListColumnWidths
        {
            get { foreach (var col in attributeList.Columns) { yield return col.Width.Value; } }
            set
            {
                int index = 0;
                foreach (double width in value)
                {
                    if (index < attributeList.Columns.Count)
                    {
                        attributeList.Columns[index].Width = width;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Marks the right-button release handled and opens the list's context menu anchored to the
        /// list itself.
        /// </summary>
        private void AttributeList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            attributeList.ContextMenu.PlacementTarget = attributeList;
            attributeList.ContextMenu.IsOpen = true;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (attributeList.IsVisible && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.I)
            {
                listContextMenu_invert_Click(null, null);

                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Hooks fixture add/delete and slider-visibility events so the panel re-evaluates what to
        /// show, binds the list to the console's unused attributes, and gives the color palette its
        /// manager. Each assignment adds these handlers again without removing earlier ones. The
        /// closing applyFilters reaches updateElementsVisibility, which needs OverallControl to be
        /// set already.
        /// </summary>
        public ConsoleViewModel Console
        {
            get { return m_console; }
            set
            {
                m_console = value;
                m_console.Registrar.OnFixturesAdded += Registrar_OnFixturesAdded;
                m_console.Registrar.OnFixturesDeleted += Registrar_OnFixturesDeleted;
                m_console.ShowSliderAttributesChanged += M_console_ShowSliderAttributesChanged;

                // The list shows UnusedAttributes; placing an attribute is expected to change that
                // collection, which AfterUnusedAttributesChange reports.
                attributeList.ItemsSource = m_console.UnusedAttributes;
                m_console.AfterUnusedAttributesChange += simulation_AfterUnusedAttributesChange;

                colorPaletteControl.setModel(m_console.OverallControl.MainView, m_console.Model.ColorPaletteManager);

                applyFilters();
            }
        }

        private void M_console_ShowSliderAttributesChanged(object sender, bool e)
        {
            applyFilters();
        }

        /// <summary>
        /// Detaches from the previous master grid's events before swapping grids. If the new grid
        /// has a master, it finds the master's view model and tracks its name and group name for
        /// the masterGridName label. The panel texts depend on IsMasterPosOnly: a position-only
        /// link offers a single Unlink button, while a full link offers Unlink all and Unlink
        /// values.
        /// </summary>
        public GridSimulationViewModel Simulation
        {
            get { return m_simulation; }
            set
            {
                if (m_masterSimulation != null)
                {
                    m_masterSimulation.Model.NameChanged -= Model_NameChanged;
                    m_masterSimulation.GroupNameChange -= m_simulation_GroupNameChange;
                    m_masterSimulation = null;
                }

                m_simulation = value;

                if (m_simulation != null && m_simulation.Model.Master != null)
                {
                    // findGridViewModel may come back null; the name label is then left unchanged,
                    // while the panel texts below are still set.
                    m_masterSimulation = m_console.GridManager.findGridViewModel(m_simulation.Model.Master);

                    if (m_masterSimulation != null)
                    {
                        m_masterSimulation.Model.NameChanged += Model_NameChanged;
                        m_masterSimulation.GroupNameChange += m_simulation_GroupNameChange;

                        updateMasterGridName();
                    }

                    //Adjust the Panel texts according to our forked-twin settings.
                    if (m_simulation.Model.IsMasterPosOnly)
                    {
                        layoutLinkedTitleBox.Content = "Linked Attributes Layout";
                        unlinkMasterBtn.Content = "Unlink";
                        unlinkMasterValuesBtn.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        layoutLinkedTitleBox.Content = "Linked Attributes Layout + Values";

                        unlinkMasterBtn.Content = "Unlink all";
                        unlinkMasterValuesBtn.Content = "Unlink values";
                        unlinkMasterValuesBtn.Visibility = Visibility.Visible;
                    }

                }

                // Ensures an array mode exists before updateElementsVisibility reads m_arrayMode.
                // Setting SelectedIndex raises arrayModeBox_SelectionChanged, which assigns it;
                // index 0 is the brush mode.
                if( arrayModeBox.SelectedIndex  == -1 )
                {
                    arrayModeBox.SelectedIndex = 0;  // Brush
                }

                updateElementsVisibility();
            }
        }

        private void Model_NameChanged(ActivableItem item, string newName)
        {
            updateMasterGridName();
        }

        private void m_simulation_GroupNameChange(GridSimulationViewModel viewModel, string groupName)
        {
            updateMasterGridName();
        }

        private void updateMasterGridName()
        {
            if (m_masterSimulation != null)
            {
                // Group name and grid name are concatenated as-is, with no separator.
                masterGridName.Text = m_masterSimulation.GroupName + m_masterSimulation.Model.Name;
            }
        }

        private void simulation_AfterUnusedAttributesChange()
        {
            updateElementsVisibility();
        }

        private void Registrar_OnFixturesDeleted(List<LE.Model.Fixtures.Fixture> fixtures)
        {
            updateElementsVisibility();
        }

        private void Registrar_OnFixturesAdded(List<LE.Model.Fixtures.Fixture> fixtures)
        {
            updateElementsVisibility();
        }

        /// <summary>
        /// Each mode becomes a combo item showing its brush as a 35x35 swatch, with the mode object
        /// stored in Tag for the selection handler. The order sets the indexes: index 0 must stay
        /// the brush mode that the Simulation setter selects by default.
        /// </summary>
        private void initArrayModes()
        {
            List<ArrayMode> modes = new List<ArrayMode>();
            modes.Add(new BrushArrayMode());
            modes.Add(new LeftToRightFromTopArrayMode());
            modes.Add(new LeftToRightAlternateFromTopArrayMode());
            modes.Add(new BottomUpFromBottomArrayMode());
            modes.Add(new BottomUptAlternateFromBottomArrayMode());

            foreach( ArrayMode mode in modes )
            {
                ComboBoxItem item = new ComboBoxItem();

                System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
                rect.Margin = new Thickness(-5, 0, 0, 0);
                rect.Width = 35;
                rect.Height = 35;
                rect.Fill = (System.Windows.Media.Brush)FindResource(mode.BrushName);

                item.Content = rect;
                item.Tag = mode;

                arrayModeBox.Items.Add(item);
            }            
        }

        /// <summary>
        /// Updates the array button icon and tooltip from the chosen mode, queues focus to the size
        /// box for modes that have a size parameter, and then re-evaluates which panels (size box
        /// or one-at-a-time label) should show.
        /// </summary>
        private void arrayModeBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            ComboBoxItem selectedItem = (sender as ComboBox).SelectedItem as ComboBoxItem;
            ArrayMode mode = selectedItem.Tag as ArrayMode;

            if( mode != null )
            {
                arrayBtnImg.Fill = (System.Windows.Media.Brush)FindResource(mode.BrushName);
                arrayBtn.ToolTip = mode.ToolTip;

                if( mode.ParamName != string.Empty)
                {
                    //For whatever reason, the focus won't be set without the dispatch.
                    Dispatcher.BeginInvoke( new Action(() => { lineWidthBtn.setFocus(); }) );
                }

                m_arrayMode = mode;
            }

            updateElementsVisibility();
        }

        /// <summary>
        /// Refreshes the panels, then opens the mode drop-down so a click on the array button lets
        /// the user pick a mode right away.
        /// </summary>
        private void arrayBtn_Click(object sender, RoutedEventArgs e)
        {
            updateElementsVisibility();

            arrayModeBox.IsDropDownOpen = true;
        }

        /// <summary>
        /// Collapses every helper panel and then re-derives them. For an unlinked grid, or no grid,
        /// it picks between the no-fixture panel, no-more-attributes, no-matches and the list. With
        /// nothing selected it shows the instructions and leaves fill mode. With one attribute it
        /// shows the single-item panel; with several it shows the mode picker with the size box or
        /// one-at-a-time label. Both of those cases enter fill mode. A linked grid shows only the
        /// linked-to-master panel. The tooltip shows the selection count only for multi-selections.
        /// </summary>
        private void updateElementsVisibility()
        {
            layoutLinkedToMasterPanel.Visibility = Visibility.Collapsed;
            noFixturePanel.Visibility = Visibility.Collapsed;
            attributeList.Visibility = Visibility.Collapsed;
            noAttributeMatchesBox.Visibility = Visibility.Collapsed;
            selectInstructions.Visibility = Visibility.Collapsed;
            pasteOneAtATimeLabel.Visibility = Visibility.Collapsed;
            pasteAsArrayPanel.Visibility = Visibility.Collapsed;
            oneItemSelectedPanel.Visibility = Visibility.Collapsed;
            arrayModeContainer.Visibility = Visibility.Collapsed;

            string attributeInfo = "";

            if( m_simulation == null ||  m_simulation.Model.Master == null)
            {
                // Example: 5 unused attributes and 4 board users counts as more. This, existing
                // fixtures, or visible slider attributes each keep the no-fixture panel hidden.
                bool moreAttributesThanBoards = (m_console.UnusedAttributes.Count > m_console.Model.BoardManager.Users.Count);
                if (OverallControl.Console.Registrar.NbFixtures > 0 || OverallControl.ConsoleViewModel.ShowSliderAttributes || moreAttributesThanBoards) 
                {
                    noFixturePanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    noFixturePanel.Visibility = Visibility.Visible;
                    // With nothing that can be placed, the receptor editor is hidden too; only
                    // this branch collapses it, and the Receptors setter shows it again.
                    receptorConfigPanel.Visibility = Visibility.Collapsed;
                }

                if (m_console.UnusedAttributes.Count == 0)
                {
                    noMoreAttributeBox.Visibility = Visibility.Visible;
                    attributeList.Visibility = Visibility.Collapsed;
                    noAttributeMatchesBox.Visibility = Visibility.Collapsed;
                }
                else if (attributeList.Items.Count == 0)
                {
                    noAttributeMatchesBox.Visibility = Visibility.Visible;
                    noMoreAttributeBox.Visibility = Visibility.Collapsed;
                    attributeList.Visibility = Visibility.Collapsed;
                }
                else
                {
                    noAttributeMatchesBox.Visibility = Visibility.Collapsed;
                    noMoreAttributeBox.Visibility = Visibility.Collapsed;
                    attributeList.Visibility = Visibility.Visible;
                }

                // getSelectedAttributes is a lazy query, so every Any or Count call here re-scans
                // the visible rows.
                if (getSelectedAttributes().Any() == false)
                {
                    selectInstructions.Visibility = Visibility.Visible;

                    // Leaves fill mode on the OverallControl before the property setter, which
                    // exits it again; with no selection the grid must not keep painting
                    // attributes.
                    m_overallControl.exitFixtureFillMode();
                    IsInFillMode = false;
                }
                else
                {
                    if (getSelectedAttributes().Count() == 1)
                    {
                        oneItemSelectedPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        arrayModeContainer.Visibility = Visibility.Visible;
                        attributeInfo += string.Format("{0} attributes selected.", getSelectedAttributes().Count());

                        // Modes with a size parameter show the size box, labelled with ParamName
                        // (Width or Height); the brush mode shows the one-at-a-time label instead.
                        if (m_arrayMode.ParamName != string.Empty)
                        {
                            pasteAsArrayPanel.Visibility = Visibility.Visible;
                            pasteAsArrayLabel.Content = m_arrayMode.ParamName;
                        }
                        else
                        {
                            pasteOneAtATimeLabel.Visibility = Visibility.Visible;
                        }
                    }

                    IsInFillMode = true;
                }
            }
            else
            {
                layoutLinkedToMasterPanel.Visibility = Visibility.Visible;

            }            

            if( attributeInfo != "" )
            {
                m_attributeListToopTip.Content = attributeInfo;
                if (attributeList.ToolTip == null)
                {
                    attributeList.ToolTip = m_attributeListToopTip;
                }

                // The tooltip opens immediately only when the mouse is already over the list, so
                // the count updates live as the user changes the selection there.
                m_attributeListToopTip.IsOpen = attributeList.IsMouseOver;
            }
            else
            {
                m_attributeListToopTip.IsOpen = false;
                attributeList.ToolTip = null;
            }
        }

        private void attributeList_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_attributeListToopTip.IsOpen = false;
        }

        /// <summary>
        /// True only when the current mode auto-fills and more than one attribute is selected. With
        /// one attribute, or in brush mode, placement goes through fillAtPos instead of
        /// fillArrayAt.
        /// </summary>
        public bool IsInArrayFillMode
        {
            get
            {
                return m_arrayMode.IsAutoFillMode && getSelectedAttributes().Count() > 1;
            }
        }

        // Determine if the left mouse button should act as a pick brush
        // over the simulation control or as an effect previzualization
        private bool IsInFillMode
        {
            get
            {
                return m_isInFillMode;
            }
            // Every assignment calls enter or exit on the OverallControl, even when the value is
            // unchanged.
            set
            {
                m_isInFillMode = value;

                if (value)
                {
                    m_overallControl.enterFixtureFillMode();
                }
                else
                {
                    m_overallControl.exitFixtureFillMode();
                }
            }
        }

        /// <summary>
        /// Besides storing the control, registers Ctrl+F to focus the filter box; the command is
        /// enabled only while the attribute list is visible.
        /// </summary>
        public OverallControl OverallControl
        {
            get
            {
                return m_overallControl;
            }
            set
            {
                m_overallControl = value;

                m_overallControl.MainView.registerUICommand(new GenericUICommand(() => { return attributeList.Visibility == System.Windows.Visibility.Visible; },
                                                                new KeyGesture(Key.F, ModifierKeys.Control), () => { filterBox.setFocus(); }));
            }
        }

        /// <summary>
        /// An empty list takes the clear-everything branch of selectAttributes, which also resets
        /// the DataGrid's cell selection.
        /// </summary>
        public void clearSelection()
        {
            selectAttributes(new List<AttributeViewModel>());
        }

        /// <summary>
        /// Places the whole selection starting at (x1, y1) as one AddReceptorsCommand. It snapshots
        /// the selection, restarts the cursor at the first attribute, and pairs each in-grid
        /// position from the mode with the next attribute. Failures are reported through the main
        /// view's event handler instead of being thrown. Example: grid width 10, row mode, size box
        /// 99: the size is clamped to 10, so a click at x1 = 3 produces x = 3 to 12, and x = 10 to
        /// 12 are dropped.
        /// </summary>
        public void fillArrayAt(int x1, int y1)
        {
            m_overallControl.focusGrid();

            commitAndSortSelectedAttributesAsInTheOriginalList();

            m_curSelectedItemIndexFillPos = 0;

            List<LE.Model.Fixtures.Attribute> attributes = new List<LE.Model.Fixtures.Attribute>(m_selectedAttributes.Count);
            List<System.Drawing.Point> points = new List<System.Drawing.Point>(m_selectedAttributes.Count);

            // maxParamValue receives the width and height themselves, while enumerateFillPositions
            // below receives the last valid indices.
            int maxParamValue = m_arrayMode.maxParamValue(m_simulation.Model.Width, m_simulation.Model.Height);

            // Enumeration continues after the attributes run out because
            // addNextSelectedAttributeOnTheGrid simply returns. With Ctrl held the cursor wraps,
            // so the selection repeats until the positions end.
            foreach (var pos in m_arrayMode.enumerateFillPositions(x1, 
                                                                   y1, 
                                                                   m_simulation.Model.Width - 1,
                                                                   m_simulation.Model.Height - 1, 
                                                                   (int)Math.Min(lineWidthBtn.Value, maxParamValue)))
            {
                addNextSelectedAttributeOnTheGrid(pos.X, pos.Y, attributes, points);
            }

            try
            {
                CommandKeeper.execute(new AddReceptorsCommand(Simulation.Model, attributes, points, this.OverallControl)); 
            }
            catch (Exception exception)
            {
                m_overallControl.MainView.EventHandler.onError("Error adding fixtures", exception);
            }
        }

        /// <summary>
        /// Prepares for a run of fillAtPos calls. It snapshots the selection; without Ctrl it
        /// restarts at the first attribute, and with Ctrl it keeps the cursor wrapped into range so
        /// a cycling sequence carries on. An empty selection leaves the cursor untouched.
        /// </summary>
        public void beginFillAtPos()
        {
            commitAndSortSelectedAttributesAsInTheOriginalList();

            if (m_selectedAttributes.Count == 0) return;

            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                m_curSelectedItemIndexFillPos = 0;
            }
            else
            {
                // Example: 3 attributes with the cursor at 3 gives 0, and a cursor at 2 stays 2.
                m_curSelectedItemIndexFillPos = m_curSelectedItemIndexFillPos % m_selectedAttributes.Count;
            }
        }

        public int NbSelectedAttributes { get { return getSelectedAttributes().Count(); } }
        public IEnumerable<AttributeViewModel> SelectedAttributes { get { return getSelectedAttributes(); } }

        /// <summary>
        /// Places one attribute at (x, y). It refuses occupied cells and an exhausted cursor,
        /// otherwise runs AddReceptorCommand for the current attribute and advances the cursor.
        /// With Ctrl held, reaching the end wraps to 0 so painting cycles through the selection;
        /// without Ctrl, later calls return false until beginFillAtPos resets the cursor. Returns
        /// whether the command produced a receptor; errors are reported and return false.
        /// </summary>
        public bool fillAtPos(int x, int y)
        {
            // Don't over-create receptors when drag/dropping effects
            if (Simulation.Model.getReceptorAtPoint(x, y) != null) return false;

            // Relies on m_selectedAttributes having been committed by beginFillAtPos or
            // fillArrayAt; this method does not refresh the snapshot.
            if (m_selectedAttributes.Count == 0 || m_curSelectedItemIndexFillPos >= m_selectedAttributes.Count) return false;

            try
            {
                AttributeViewModel attribute = m_selectedAttributes[m_curSelectedItemIndexFillPos];
                AddReceptorCommand command = new AddReceptorCommand(Simulation.Model, x, y, attribute.Model, this.OverallControl);
                CommandKeeper.execute(command);

                // The cursor advances as soon as the command runs, even if command.Receptor turns
                // out null.
                ++m_curSelectedItemIndexFillPos;

                if (m_curSelectedItemIndexFillPos >= m_selectedAttributes.Count && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    m_curSelectedItemIndexFillPos = 0;
                }

                return command.Receptor != null;
            }
            catch (Exception e)
            {
                m_overallControl.MainView.EventHandler.onError("Error adding fixture attributes", e);
            }

            return false;
        }

        /// <summary>
        /// Opens the patch form on the main view so the user can add fixtures; it does nothing
        /// until OverallControl and its MainView exist.
        /// </summary>
        private void addFixturesBtn_Click(object sender, RoutedEventArgs e)
        {
            if (OverallControl == null || OverallControl.MainView == null ) return;

            OverallControl.MainView.PatchFormVisible = true;     
        }

        /// <summary>
        /// Flags every row in attributeList.Items, which is the filtered view, so hidden rows stay
        /// unselected. The bulk update makes the sync handler run once at the end.
        /// </summary>
        private void selectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            beginBulkUpdateSelection();

            foreach( AttributeViewModel attr in attributeList.Items )
            {
                attr.IsSelected = true;
            }

            endBulkUpdateSelection();
        }

        /// <summary>
        /// After clearing, focus returns to the grid.
        /// </summary>
        private void deselectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            clearSelection();
            m_overallControl.focusGrid();
        }

        private void listContextMenu_selectAll_Click(object sender, RoutedEventArgs e)
        {
            selectAllBtn_Click(sender, e);
        }

        private void listContextMenu_deselect_Click(object sender, RoutedEventArgs e)
        {
            deselectAllBtn_Click(sender, e);
        }

        /// <summary>
        /// Selects the visible rows that are not currently selected. If every row was selected, the
        /// result is empty and selectAttributes clears everything.
        /// </summary>
        private void listContextMenu_invert_Click(object sender, RoutedEventArgs e)
        {
            selectAttributes( (from AttributeViewModel a in attributeList.Items select a).Except(getSelectedAttributes()));
        }

        /// <summary>
        /// Makes the given rows exactly the selected set. It clears IsSelected on rows not in it,
        /// resets the DataGrid's cell selection when anything was dropped, and then flags the new
        /// rows, all inside one bulk update.
        /// </summary>
        private void selectAttributes(IEnumerable<AttributeViewModel> attributes)
        {
            beginBulkUpdateSelection();

            if (attributes.Any())
            {
                // Materialised first because callers such as invert pass a lazy query over
                // IsSelected, which would change while the flags are flipped below.
                List<AttributeViewModel> selected = attributes.ToList();
                List<AttributeViewModel> toUnselect = getSelectedAttributes().Except(selected).ToList();

                foreach(var attribute in toUnselect)
                {
                    attribute.IsSelected = false;
                }

                if(toUnselect.Any())
                {
                    attributeList.UnselectAllCells();
                }

                foreach(var attribute in selected)
                {
                    attribute.IsSelected = true;
                }
            }
            else
            {
                foreach(var v in getSelectedAttributes())
                {
                    v.IsSelected = false;
                }

                attributeList.UnselectAllCells();
            }

            endBulkUpdateSelection();
        }

        /// <summary>
        /// Lazy and live: every enumeration re-reads IsSelected across the filtered rows, in their
        /// current display order.
        /// </summary>
        private IEnumerable<AttributeViewModel> getSelectedAttributes()
        {
            return from AttributeViewModel a in attributeList.Items where a.IsSelected select a;
        }

        /// <summary>
        /// Result 1 with modulo 2 picks indexes 1, 3, 5…, the 2nd, 4th and 6th rows as counted from
        /// 1.
        /// </summary>
        private void listContextMenu_selectEven_Click(object sender, RoutedEventArgs e)
        {
            selectModulo(2, 1);
        }

        /// <summary>
        /// Result 0 picks indexes 0, 2, 4…, the 1st, 3rd and 5th rows as counted from 1.
        /// </summary>
        private void listContextMenu_selectOdd_Click(object sender, RoutedEventArgs e)
        {
            selectModulo(2, 0);
        }

        private void listContextMenu_select1of3_Click(object sender, RoutedEventArgs e)
        {
            selectModulo(3, 0);
        }

        private void listContextMenu_select2of3_Click(object sender, RoutedEventArgs e)
        {
            selectModulo(3, 1);
        }

        private void listContextMenu_select3of3_Click(object sender, RoutedEventArgs e)
        {
            selectModulo(3, 2);
        }

        /// <summary>
        /// Selects visible rows whose zero-based index leaves the given remainder. Example: 7 rows
        /// with modulo 3 and result 1 selects indexes 1 and 4.
        /// </summary>
        private void selectModulo(int modulo, int result)
        {
            List<AttributeViewModel> models = new List<AttributeViewModel>();

            for( int i = 0; i < attributeList.Items.Count; ++i )
            {
                if( i % modulo == result )
                {
                    models.Add(attributeList.Items.GetItemAt(i) as AttributeViewModel);
                }
            }

            selectAttributes(models);
        }

        /// <summary>
        /// Asks the current grid to select receptors using any of the selected attributes, and
        /// reports an info message when the selection is empty afterwards.
        /// </summary>
        private void listContextMenu_findInCurrentGrid_Click(object sender, RoutedEventArgs e)
        {
            LE.Model.Fixtures.Attribute[] attributes = (from singleSelectedAttribute in SelectedAttributes select singleSelectedAttribute.Model).ToArray<LE.Model.Fixtures.Attribute>();
            m_simulation.selectAnyOfTheseAttributes(m_overallControl, attributes);

            if (m_overallControl.SelectedReceptors.Any() == false)
            {
                m_overallControl.Console.EventHandler.onInfo("Attributes aren't in this grid.", "");
            }
        }

        /// <summary>
        /// Passes the selected attributes' models to the OverallControl, which shows the grids
        /// using them.
        /// </summary>
        private void listContextMenu_findInGrids_Click(object sender, RoutedEventArgs e)
        {
            LE.Model.Fixtures.Attribute[] attributes = (from singleSelectedAttribute in SelectedAttributes select singleSelectedAttribute.Model).ToArray<LE.Model.Fixtures.Attribute>();
            m_overallControl.showGridsUsingAttributes(attributes);
        }

        /// <summary>
        /// Filter predicate for the list. Slider attributes are hidden unless the console shows
        /// sliders. Every filter term must then match. id:, fixtureId:, group: and type: require a
        /// case-insensitive exact match on Name, fixture Id, FixtureGroup or Category, and a prefix
        /// with nothing after it matches everything. Plain terms match as substrings of Category or
        /// FixtureGroup, and of Name only for item activation and item speed types. Example:
        /// "group:front" keeps only the group "Front", while "front" also keeps "Front Wash".
        /// </summary>
        private bool isAttributeVisible(object o)
        {
            AttributeViewModel attributeModel = o as AttributeViewModel;

            if (attributeModel.Model.Type == LE.Model.Fixtures.Attribute.EAttributeType.slider && m_console.ShowSliderAttributes == false) return false;
            // Only these two types may also match a plain filter term by attribute name.
            bool allowAttributeCategoryOrTypeWhenHidden = attributeModel.Model.Type == LE.Model.Fixtures.Attribute.EAttributeType.itemActivation || attributeModel.Model.Type == LE.Model.Fixtures.Attribute.EAttributeType.itemSpeed;

            foreach (var filter in filterBox.Filters)
            {
                if(filter.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
                {
                    if (filter.Length > "id:".Length && !string.Equals(attributeModel.Name, filter.Substring("id:".Length), StringComparison.OrdinalIgnoreCase)) return false;
                }
                else if (filter.StartsWith("fixtureId:", StringComparison.OrdinalIgnoreCase))
                {
                    if (filter.Length > "fixtureId:".Length && !string.Equals(attributeModel.Model.Fixture.Id, filter.Substring("fixtureId:".Length), StringComparison.OrdinalIgnoreCase)) return false;
                }
                else if (filter.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                {
                    if (filter.Length > "group:".Length && !string.Equals(attributeModel.FixtureGroup, filter.Substring("group:".Length), StringComparison.OrdinalIgnoreCase)) return false;
                }
                else if (filter.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                {
                    if (filter.Length > "type:".Length && !string.Equals(attributeModel.Category, filter.Substring("type:".Length), StringComparison.OrdinalIgnoreCase)) return false;
                }
                else if (attributeModel.Category.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) == -1
                         && attributeModel.FixtureGroup.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) == -1
                         && (allowAttributeCategoryOrTypeWhenHidden == false ||  attributeModel.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) == -1))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The order follows the list's current display order, since getSelectedAttributes walks
        /// attributeList.Items. The ToList freezes the set, so later selection changes don't affect
        /// a fill in progress.
        /// </summary>
        private void commitAndSortSelectedAttributesAsInTheOriginalList()
        {
            m_selectedAttributes = (from AttributeViewModel attribute in getSelectedAttributes()
                                   select attribute).ToList();
        }

        /// <summary>
        /// Appends the current attribute and its cell to the lists that fillArrayAt hands to
        /// AddReceptorsCommand, then advances the shared cursor.
        /// </summary>
        private void addNextSelectedAttributeOnTheGrid(int x, int y, List<LE.Model.Fixtures.Attribute> attributes, List<System.Drawing.Point> points)
        {
            if (m_selectedAttributes.Count == 0 || m_curSelectedItemIndexFillPos >= m_selectedAttributes.Count) return;
            // Positions outside the grid consume no attribute, so the next in-grid cell receives
            // it instead.
            if (x < 0 || x >= m_simulation.Model.Width || y < 0 || y >= m_simulation.Model.Height) return;

            AttributeViewModel attributeModel = m_selectedAttributes[m_curSelectedItemIndexFillPos];
            attributes.Add(attributeModel.Model);
            points.Add(new System.Drawing.Point(x, y));

            ++m_curSelectedItemIndexFillPos;

            // Same Ctrl wrap rule as fillAtPos: holding Ctrl repeats the selection from its start.
            if (m_curSelectedItemIndexFillPos >= m_selectedAttributes.Count && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                m_curSelectedItemIndexFillPos = 0;
            }
        }

        /// <summary>
        /// Assigning Filter re-evaluates every row. Visibility is then refreshed because the
        /// visible row count decides between the list and the no-matches message.
        /// </summary>
        private void applyFilters()
        {
            attributeList.Items.Filter = isAttributeVisible;
            updateElementsVisibility();
        }

        void filterBox_FilterChanged(FilterBox filterBox, String[] filters)
        {
            applyFilters();
        }

        /// <summary>
        /// The first receptor, or null when the list is empty; setting it replaces the whole list
        /// with a one-item list.
        /// </summary>
        public Receptor Receptor
        {
            get
            {
                if( m_receptors != null && m_receptors.Count > 0 )
                {
                    return m_receptors[0];
                }
                return null;
            }
            set
            {
                List<Receptor> receptors = new List<Receptor>();
                receptors.Add(value);
                this.Receptors = receptors;
            }
        }

        /// <summary>
        /// Moves the change subscriptions from the old first receptor to the new one and drops
        /// pending range and pan/tilt commands, so the next edit starts fresh commands. It then
        /// clears the list selection and either shows the receptor list (empty input) or sets up
        /// the editor. Only the first receptor's events are watched, and its values fill the
        /// checkboxes, hue shift and fades.
        /// </summary>
        public List<Receptor> Receptors
        {
            get
            {
                return m_receptors;
            }
            set
            {
                // remove event from precedent receptor 
                if (this.Receptor != null)
                {
                    this.Receptor.OnInvertedChanged -= Receptor_OnInvertedChanged;
                    this.Receptor.IsAbsoluteChanged -= Receptor_IsAbsoluteChanged;
                    this.Receptor.OnHueShiftChanged -= Receptor_OnHueShiftChanged;
                    this.Receptor.FadeChanged -= Receptor_FadeChanged;
                    this.Receptor.OnScaleMinimumChanged -= Receptor_OnScaleMinimumChanged;
                    this.Receptor.OnScaleMaximumChanged -= Receptor_OnScaleMaximumChanged;
                    this.Receptor.OnSuperColorChanged -= Receptor_OnSuperColorChanged;
                }

                m_receptors = value;
                m_receptorRangeCommand = null;
                m_receptorPanTiltCommand = null;

                // Clearing the list selection ends in updateElementsVisibility, which on an
                // unlinked grid turns fill mode off while receptors are being edited.
                clearSelection();

                if (m_receptors.Count == 0)
                {
                    clearSelection();
                    receptorConfigPanel.Visibility = Visibility.Collapsed;
                    receptorList.Visibility = Visibility.Visible;
                    return;
                }

                // With a position-only link, the linked-to-master notice is hidden while receptors
                // are edited.
                if (m_simulation?.Model.Master != null && m_simulation.Model.IsMasterPosOnly)
                {
                    layoutLinkedToMasterPanel.Visibility = Visibility.Collapsed;
                }

                // Every optional editor is collapsed here so that showProperReceptorConfigPanel
                // can turn on exactly the ones it needs.
                receptorList.Visibility = Visibility.Collapsed;
                hueShiftPanel.Visibility = Visibility.Collapsed;
                fadesPanel.Visibility = Visibility.Collapsed;
                showColorPaletteBtn.Visibility = Visibility.Collapsed;

                receptorConfigPanel.Visibility = Visibility.Visible;
                invertedBoxContainer.Visibility = Visibility.Visible;

                colorPaletteControl.Visibility = Visibility.Collapsed;
                outputRangeControl.Visibility = Visibility.Collapsed;
                panTiltControl.Visibility = Visibility.Collapsed;
                rangeControl.Visibility = Visibility.Collapsed;

                nbSelectedAttrBox.Text = string.Format("{0} {1} selected", m_receptors.Count, ViewConstants.pluralize("Attribute", m_receptors.Count));

                this.Receptor.OnInvertedChanged += Receptor_OnInvertedChanged;
                this.Receptor.IsAbsoluteChanged += Receptor_IsAbsoluteChanged;
                this.Receptor.OnHueShiftChanged += Receptor_OnHueShiftChanged;
                this.Receptor.FadeChanged += Receptor_FadeChanged;
                this.Receptor.OnScaleMinimumChanged += Receptor_OnScaleMinimumChanged;
                this.Receptor.OnScaleMaximumChanged += Receptor_OnScaleMaximumChanged;
                this.Receptor.OnSuperColorChanged += Receptor_OnSuperColorChanged;

                showProperReceptorConfigPanel();

                invertedBox.IsChecked = this.Receptor.IsInverted;
                // isRelativeBox is checked when the receptor is not absolute.
                isRelativeBox.IsChecked = this.Receptor.IsAbsolute == false;

                updateHueShiftValue();
                updateFadeValues();
            }
        }

        void showColorPaletteBtn_Click(object sender, RoutedEventArgs e)
        {
            showColorPalette();
        }

        /// <summary>
        /// Chooses one editor, checking in this order. A relative receptor gets the range editor.
        /// An absolute receptor with a super color, or a mixed selection whose first item is a
        /// color type, gets the palette. An all-absolute pan+tilt selection gets pan/tilt. An
        /// attribute with an output range evaluator gets the output-range picker. Anything else
        /// falls back to the range editor.
        /// </summary>
        private void showProperReceptorConfigPanel()
        {
            // The relative/absolute toggle is hidden for output-range attributes;
            // IsRelativeBox_Click likewise leaves those receptors out.
            isAbsoluteBoxContainer.Visibility = this.Receptor.Attribute.OutputRangeEvaluator != null ? Visibility.Collapsed : Visibility.Visible;

            if (this.Receptor.IsAbsolute == false) //When Relative this is the useCase 100% of the time.
            {
                showRange();
            }
            else if (this.Receptor.SuperColor != null || (areAllReceptorsOfTheSameType() == false && isReceptorColorType(this.Receptor)))
            {
                showColorPalette();
            }
            else if (areAllReceptorsAbsolutePanAndTilt())
            {
                showPanTilt();
            }
            else if (this.Receptor.Attribute.OutputRangeEvaluator != null)
            {
                showOutputRange();
            }
            else
            {
                showRange();
            }
        }

        /// <summary>
        /// Besides switching to the palette, it lays out the info panel horizontally and hides
        /// fades and the absolute toggle. Hue shift appears only when the first receptor is a hue
        /// attribute and all receptors share its type.
        /// </summary>
        private void showColorPalette()
        {
            rangeControl.Visibility = Visibility.Collapsed;
            colorPaletteControl.Visibility = Visibility.Visible;
            outputRangeControl.Visibility = Visibility.Collapsed;
            panTiltControl.Visibility = Visibility.Collapsed;
            isAbsoluteBoxContainer.Visibility = Visibility.Collapsed;

            configInfoPanel.Orientation = Orientation.Horizontal;
            configInfoPanel.HorizontalAlignment = HorizontalAlignment.Center;
            showColorPaletteBtn.Visibility = Visibility.Collapsed;
            fadesPanel.Visibility = Visibility.Collapsed;

            colorPaletteControl.SuperColor = this.Receptor.SuperColor;

            hueShiftPanel.Visibility = (this.Receptor.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.hue) && areAllReceptorsOfTheSameType() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Hands the attribute's ranges and the first receptor to the output-range picker; it must
        /// only be reached when OutputRangeEvaluator is non-null.
        /// </summary>
        private void showOutputRange()
        {
            rangeControl.Visibility = Visibility.Collapsed;
            colorPaletteControl.Visibility = Visibility.Collapsed;
            outputRangeControl.Visibility = Visibility.Visible;
            panTiltControl.Visibility = Visibility.Collapsed;

            configInfoPanel.Orientation = Orientation.Horizontal;
            configInfoPanel.HorizontalAlignment = HorizontalAlignment.Center;
            showColorPaletteBtn.Visibility = Visibility.Collapsed;
            hueShiftPanel.Visibility = Visibility.Collapsed;

            outputRangeControl.setup(this.Receptor.Attribute.OutputRangeEvaluator.Ranges, this.Receptor);
        }

        /// <summary>
        /// Clears earlier cursor traces and positions the cursor from the receptors' live logical
        /// values.
        /// </summary>
        private void showPanTilt()
        {
            rangeControl.Visibility = Visibility.Collapsed;
            colorPaletteControl.Visibility = Visibility.Collapsed;
            outputRangeControl.Visibility = Visibility.Collapsed;
            panTiltControl.Visibility = Visibility.Visible;

            configInfoPanel.Orientation = Orientation.Horizontal;
            configInfoPanel.HorizontalAlignment = HorizontalAlignment.Left;
            showColorPaletteBtn.Visibility = Visibility.Collapsed;
            hueShiftPanel.Visibility = Visibility.Collapsed;
            invertedBoxContainer.Visibility = Visibility.Collapsed;
            isAbsoluteBoxContainer.Visibility = Visibility.Collapsed;
            fadesPanel.Visibility = Visibility.Collapsed;

            panTiltControl.clearTraces();
            updatePanTiltControlFromReceptor(true);
        }

        /// <summary>
        /// Range editor for relative receptors and for the absolute fallback. For color-type
        /// absolute receptors it also offers the palette button, and it shows fades only for fading
        /// receptor kinds. The guide style stays unknown for relative receptors and for absolute
        /// types not listed below.
        /// </summary>
        private void showRange()
        {
            colorPaletteControl.Visibility = Visibility.Collapsed;
            outputRangeControl.Visibility = Visibility.Collapsed;
            rangeControl.Visibility = Visibility.Visible;
            panTiltControl.Visibility = Visibility.Collapsed;

            configInfoPanel.Orientation = Orientation.Vertical;
            configInfoPanel.HorizontalAlignment = HorizontalAlignment.Left;
            hueShiftPanel.Visibility = Visibility.Collapsed;

            showColorPaletteBtn.Visibility = this.Receptor.IsAbsolute && isReceptorColorType(this.Receptor) ? Visibility.Visible : Visibility.Collapsed;

            bool showFadesPanel = this.Receptor is FadingMasterReceptor || this.Receptor is FadingLinkedPosReceptor;
            fadesPanel.Visibility = showFadesPanel ? Visibility.Visible : Visibility.Collapsed;

            ReceptorRangeControl.EGuideStyle style = ReceptorRangeControl.EGuideStyle.unknown;
            if( this.Receptor.IsAbsolute )
            {
                switch(this.Receptor.Attribute.Type)
                {
                    case LE.Model.Fixtures.Attribute.EAttributeType.dimmer:
                    case LE.Model.Fixtures.Attribute.EAttributeType.vdimmer:
                    case LE.Model.Fixtures.Attribute.EAttributeType.intensity:
                    case LE.Model.Fixtures.Attribute.EAttributeType.saturation:
                    case LE.Model.Fixtures.Attribute.EAttributeType.red:
                    case LE.Model.Fixtures.Attribute.EAttributeType.green:
                    case LE.Model.Fixtures.Attribute.EAttributeType.blue:
                        style = ReceptorRangeControl.EGuideStyle.intensity;
                        break;

                    case LE.Model.Fixtures.Attribute.EAttributeType.hue:
                        style = ReceptorRangeControl.EGuideStyle.hue;
                        // Hue attributes also get the hue-shift choice alongside the hue guide.
                        hueShiftPanel.Visibility = Visibility.Visible;
                        break;

                }
            }
            rangeControl.setup(style, this.Receptor.LogicalMinimum, this.Receptor.LogicalMaximum, this.Receptor.Attribute.LogicalUnit);

            // The percent range given to scale is 0..100 for absolute receptors and -100..100 for
            // relative ones, mapped onto the receptor's logical range.
            rangeControl.MinimumValue = LE.Model.Constants.scale(this.Receptor.ScaleMinimum, this.Receptor.IsAbsolute ? 0 : -100, 100, this.Receptor.LogicalMinimum, this.Receptor.LogicalMaximum);
            rangeControl.MaximumValue = LE.Model.Constants.scale(this.Receptor.ScaleMaximum, this.Receptor.IsAbsolute ? 0 : -100, 100, this.Receptor.LogicalMinimum, this.Receptor.LogicalMaximum);
        }

        /// <summary>
        /// Compares every receptor's attribute type with the first one's; an empty list counts as
        /// uniform.
        /// </summary>
        private bool areAllReceptorsOfTheSameType()
        {
            if (Receptor == null) return true;

            LE.Model.Fixtures.Attribute.EAttributeType type = Receptor.Attribute.Type;

            foreach (var receptor in m_receptors)
            {
                if (receptor.Attribute.Type != type) return false;
            }

            return true;
        }

        /// <summary>
        /// True only if every receptor is an absolute pan or tilt and both kinds appear. Example:
        /// pan + tilt gives true; pan + tilt + dimmer, two pans, or a relative tilt give false.
        /// </summary>
        private bool areAllReceptorsAbsolutePanAndTilt()
        {
            if (Receptor == null) return false;

            bool hasPan = false;
            bool hasTilt = false;

            foreach (var receptor in m_receptors)
            {
                if (receptor.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.pan)
                {
                    hasPan = true;
                }
                else if (receptor.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.tilt)
                {
                    hasTilt = true;
                }
                else
                {
                    return false;
                }

                if (receptor.IsAbsolute == false) return false;
            }

            return hasPan && hasTilt;
        }

        /// <summary>
        /// Color types here are hue, saturation and intensity; palette edits are applied only to
        /// receptors that pass this test.
        /// </summary>
        private bool isReceptorColorType(Receptor r)
        {
            if (r == null) return false;

            return r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.hue ||
                   r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.saturation ||
                   r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.intensity;
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the receptor's HueShift, falling back to item 0.
        /// The suspension flag stops hueShiftBox_SelectionChanged from turning this refresh into a
        /// command.
        /// </summary>
        private void updateHueShiftValue()
        {
            m_isCommandExecutionSuspended = true;
            Receptor receptor = this.Receptor;

            bool found = false;

            if (receptor != null)
            {
                foreach (ComboBoxItem item in hueShiftBox.Items)
                {
                    if (Convert.ToInt32(item.Tag) == receptor.HueShift)
                    {
                        hueShiftBox.SelectedItem = item;
                        found = true;
                        break;
                    }
                }
            }

            if (found == false)
            {
                //Default value, always item #0
                hueShiftBox.SelectedIndex = 0;
            }

            m_isCommandExecutionSuspended = false;
        }

        /// <summary>
        /// Combo indexes map straight onto EFadeMode values, so the combo items must follow the
        /// enum's order. Delay boxes are disabled when the mode is none. This requires a non-null
        /// Receptor.
        /// </summary>
        private void updateFadeValues()
        {
            m_isCommandExecutionSuspended = true;

            var r = this.Receptor;

            fadeInBox.SelectedIndex = (int)r.FadeInMode;
            fadeInUpDownBtn.Value = (decimal)r.FadeInDelay;

            fadeOutBox.SelectedIndex = (int)r.FadeOutMode;
            fadeOutUpDownBtn.Value = (decimal)r.FadeOutDelay;

            fadeInUpDownBtn.IsEnabled = (r.FadeInMode != GridSimulation.EFadeMode.none);
            fadeOutUpDownBtn.IsEnabled = (r.FadeOutMode != GridSimulation.EFadeMode.none);

            m_isCommandExecutionSuspended = false;
        }

        /// <summary>
        /// Keeps the range editor in step with undo, redo or other changes to the first receptor,
        /// using the same percent-to-logical mapping as showRange.
        /// </summary>
        private void Receptor_OnScaleMaximumChanged(double value)
        {
            rangeControl.MaximumValue = LE.Model.Constants.scale(value, Receptor.IsAbsolute ? 0 : -100, 100, Receptor.LogicalMinimum, Receptor.LogicalMaximum);

            updatePanTiltControlFromReceptorOnScaleChanged();
        }

        private void Receptor_OnScaleMinimumChanged(double value)
        {
            rangeControl.MinimumValue = LE.Model.Constants.scale(value, Receptor.IsAbsolute ? 0 : -100, 100, Receptor.LogicalMinimum, Receptor.LogicalMaximum);

            updatePanTiltControlFromReceptorOnScaleChanged();
        }

        /// <summary>
        /// Refreshes the pan/tilt cursor after a scale change, but not during this control's own
        /// command execution, not when pan/tilt is hidden, and not when minimum and maximum differ.
        /// </summary>
        private void updatePanTiltControlFromReceptorOnScaleChanged()
        {
            if (m_isCommandExecutionSuspended == false &&
                panTiltControl.IsVisible &&
                Receptor.ScaleMinimum == Receptor.ScaleMaximum)
            {
                //In PanTilt mode, the Scale System is never used to set Pan and Tilt position, when the user is
                //using the rangeControl to make the scale of the Input become 100, it must set the pan tilt cursor to
                //the maximum position. We needed this "if" to prevent this from running in a scaled pan tilt use.
                Dispatcher.BeginInvoke(new Action(() => { updatePanTiltControlFromReceptor(false); }));
            }
        }

        private void Receptor_OnInvertedChanged(bool value)
        {
            invertedBox.IsChecked = value;
        }

        /// <summary>
        /// A switch between absolute and relative can change which editor applies, so the panel
        /// choice is redone.
        /// </summary>
        private void Receptor_IsAbsoluteChanged(object sender, bool e)
        {
            isRelativeBox.IsChecked = !e;
            showProperReceptorConfigPanel();
        }

        private void Receptor_OnHueShiftChanged(byte value)
        {
            updateHueShiftValue();
        }

        private void Receptor_FadeChanged(object sender, EventArgs e)
        {
            updateFadeValues();
        }

        /// <summary>
        /// The suspension stops the palette from re-issuing the color as a command. The panel is
        /// then re-chosen because gaining or losing a super color can switch between the palette
        /// and the range editor.
        /// </summary>
        private void Receptor_OnSuperColorChanged(SuperColor color)
        {
            m_isCommandExecutionSuspended = true;
            colorPaletteControl.SuperColor = color;
            m_isCommandExecutionSuspended = false;

            showProperReceptorConfigPanel();
        }

        private void attributeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void beginBulkUpdateSelection()
        {
            m_isBulkUpdatingSelection = true;
        }

        /// <summary>
        /// Replays the selection handler with null arguments, which takes its null branch: edit
        /// mode switches to receptors when anything is selected, and the panels refresh.
        /// </summary>
        private void endBulkUpdateSelection()
        {
            m_isBulkUpdatingSelection = false;
            attributeList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Keeps AttributeViewModel.IsSelected in step with the DataGrid's own selection, and
        /// resets the fill cursor on every call. For real events it applies removals, applies
        /// additions and rebuilds from SelectedItems when the two drift apart. All of this runs
        /// inside one bulk update whose end re-enters with null arguments to refresh the panels.
        /// Calls made during a bulk update only reset the cursor.
        /// </summary>
        private void attributeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            m_curSelectedItemIndexFillPos = 0;

            if (m_isBulkUpdatingSelection == false)
            {
                if (e != null)
                {
                    beginBulkUpdateSelection();

                    if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
                    {//Keyboard CTRL+A selection.
                        // Added and removed items arriving together are treated as a full
                        // replacement: every flagged row not in AddedItems is unflagged.
                        foreach (var toUnselect in getSelectedAttributes().Except(from AttributeViewModel a in e.AddedItems select a))
                        {
                            toUnselect.IsSelected = false;
                        }
                    }
                    else
                    {//At this moment treat mouse and keyboard shift events the same way
                        foreach (var removedItem in e.RemovedItems)
                        {
                            ((AttributeViewModel)removedItem).IsSelected = false;
                        }

                        //The following code is needed to clear AttributeList deselected items because the SelectedItems and intermediate Mouse
                        //events can become out of sync when selecting a batch of items.
                        if (e.RemovedItems.Count > 1 && attributeList.SelectedItems.Count != getSelectedAttributes().Count())
                        {
                            // Rebuilds the flags from SelectedItems: rows flagged but not selected
                            // are unflagged, then every selected row is flagged.
                            foreach (var toUnselect in getSelectedAttributes().Except(from AttributeViewModel a in attributeList.SelectedItems select a))
                            {
                                toUnselect.IsSelected = false;
                            }
                            foreach (AttributeViewModel selectedItem in attributeList.SelectedItems)
                            {
                                selectedItem.IsSelected = true;
                            }
                        }
                    }

                    foreach (var addedItem in e.AddedItems)
                    {
                        ((AttributeViewModel)addedItem).IsSelected = true;
                    }

                    endBulkUpdateSelection();
                }
                else
                {
                    if (getSelectedAttributes().Any())
                    {
                        this.OverallControl.EditMode = GridSimulationControl.EEditMode.receptors;
                    }
                    updateElementsVisibility();
                }
            }
        }

        /// <summary>
        /// Creates and executes a new SetReceptorsRangeCommand only when none exists or the current
        /// one can no longer be modified; otherwise new min/max values go into the existing
        /// command.
        /// </summary>
        void rangeControl_ValueChanged(double min, double max)
        {
            if (m_receptorRangeCommand == null || m_receptorRangeCommand.CanBeModified == false)
            {
                m_receptorRangeCommand = new SetReceptorsRangeCommand(m_receptors, m_simulation.Model);
                CommandKeeper.execute(m_receptorRangeCommand);
            }

            m_receptorRangeCommand.setIntermediateValues(min, max);
        }

        /// <summary>
        /// Applies the picked color only to color-type receptors in the selection, and not while
        /// the control itself is setting the palette.
        /// </summary>
        private void colorPaletteControl_SelectionChanged(SuperColor color)
        {
            if (m_isCommandExecutionSuspended) return;

            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors.FindAll((Receptor r) => { return isReceptorColorType(r); }), m_simulation.Model, (Receptor r) =>
            {
                r.SuperColor = color;
            }));
        }

        void OutputRangeControl_SelectionChanged(object sender, OutputRange e)
        {
            // A null range means nothing is chosen, so no command is issued.
            if (e == null ) return;

            CommandKeeper.execute(new LE2.Controller.Command.SetReceptorsOutputRangeCommand(m_receptors, m_simulation.Model, e, m_console.Model));
        }

        /// <summary>
        /// Re-reads the pan/tilt cursor from live logical values, but only while the pan/tilt
        /// editor is visible.
        /// </summary>
        public void refreshValues()
        {
            if (panTiltControl.IsVisible)
            {
                updatePanTiltControlFromReceptor(true);
            }
        }

        private void PanTiltControl_ScalePressed(object sender, System.Windows.Point e)
        {
            executePanTiltCommand(() =>
            {
                m_receptorPanTiltCommand.multiplyRanges(e.X, e.Y);
            });
        }

        /// <summary>
        /// Offsets by half the pressed point, negated. Example: a press at (10, -4) offsets the
        /// ranges by (-5, 2).
        /// </summary>
        private void PanTiltControl_OffsetPressed(object sender, System.Windows.Point e)
        {
            executePanTiltCommand(() =>
            {
                m_receptorPanTiltCommand.offsetRanges(-e.X * 0.5, -e.Y * 0.5);
            });
        }

        private void PanTiltControl_PositionChanged(object sender, ReceptorPanTiltControl.PositionAngle p)
        {
            executePanTiltCommand(() =>
            {
                m_receptorPanTiltCommand.setIntermediateValues(p.degrees, p.radius);
            });
        }

        /// <summary>
        /// Reuses the open pan/tilt command while it can still be modified, otherwise executes a
        /// new one, then runs the action with the suspension flag raised. Scale-change events fired
        /// by the action therefore skip their cursor refresh, and cursor moves do not feed back
        /// into a new command.
        /// </summary>
        private void executePanTiltCommand(Action command)
        {
            if (m_isCommandExecutionSuspended) return;

            if (m_receptorPanTiltCommand == null || m_receptorPanTiltCommand.CanBeModified == false)
            {
                m_receptorPanTiltCommand = new SetReceptorsPanTiltCommand(m_receptors, m_simulation.Model);
                CommandKeeper.execute(m_receptorPanTiltCommand);
            }

            m_isCommandExecutionSuspended = true;

            command();

            m_isCommandExecutionSuspended = false;
        }

        /// <summary>
        /// Takes the first pan receptor and prefers a tilt from the same fixture, falling back to
        /// any tilt. Without both, the cursor is left alone. Each value is the live logical value
        /// when requested and set (not double.MinValue); otherwise ScaleMinimum is mapped onto the
        /// attribute's logical range.
        /// </summary>
        private void updatePanTiltControlFromReceptor(bool useLogicalValues)
        {
            Receptor panReceptor = null;
            Receptor tiltReceptor = null;

            panReceptor = m_receptors.FirstOrDefault((Receptor r) => { return r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.pan; });

            if (panReceptor != null)
            {
                //in case we have multiple fixture, let's try to match the tilt with our pan attribute.

                tiltReceptor = m_receptors.FirstOrDefault((Receptor r) => { return r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.tilt && r.Attribute.Fixture.Id == panReceptor.Attribute.Fixture.Id; });

                if (tiltReceptor == null)
                {
                    tiltReceptor = m_receptors.FirstOrDefault((Receptor r) => { return r.Attribute.Type == LE.Model.Fixtures.Attribute.EAttributeType.tilt; });
                }
            }

            if (tiltReceptor != null && panReceptor != null)
            {
                double monitorOffset = panReceptor.Attribute.MonitorOffsetDegrees;

                double scaledPan = useLogicalValues && panReceptor.LogicalValue != double.MinValue ? panReceptor.LogicalValue : LE.Model.Constants.scale(panReceptor.ScaleMinimum, 0, 100, panReceptor.Attribute.LogicalMinimum, panReceptor.Attribute.LogicalMaximum);
                double scaledTilt = useLogicalValues && tiltReceptor.LogicalValue != double.MinValue ? tiltReceptor.LogicalValue : LE.Model.Constants.scale(tiltReceptor.ScaleMinimum, 0, 100, tiltReceptor.Attribute.LogicalMinimum, tiltReceptor.Attribute.LogicalMaximum);

                // Tilt past 90 is folded back across the vertical. Example: pan 30 with tilt 120
                // becomes pan 210 with tilt 60.
                if (scaledTilt > 90)
                {
                    scaledPan += 180;
                    scaledTilt = 180 - scaledTilt;
                }

                // Tilt is clamped to 0..90 and scaled from 0..90 onto 1..0, so a higher tilt gives
                // a smaller radius fraction for the cursor.
                double percent = LE.Model.Constants.scale(LE.Model.Constants.restrainValue(scaledTilt, 0, 90), 0, 90, 1, 0);

                m_isCommandExecutionSuspended = true;

                // The attribute's monitor offset is added to the pan angle only for display; the
                // receptors keep their own values.
                panTiltControl.updateCursor(scaledPan + monitorOffset, percent);

                m_isCommandExecutionSuspended = false;
            }
        }

        /// <summary>
        /// Applies to all receptors except those with an output range evaluator; a checked box
        /// makes them relative (IsAbsolute false).
        /// </summary>
        private void IsRelativeBox_Click(object sender, RoutedEventArgs e)
        {
            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors.Where((Receptor r) => { return r.Attribute.OutputRangeEvaluator == null; }).ToList(), m_simulation.Model,
                (Receptor r) =>
                {
                    r.IsAbsolute = isRelativeBox.IsChecked != true;
                }));
        }

        /// <summary>
        /// Sets IsInverted on every selected receptor from the checkbox state, as one command.
        /// </summary>
        private void invertedBox_Click(object sender, RoutedEventArgs e)
        {
            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.IsInverted = invertedBox.IsChecked == true;
                }));
        }

        private void hueShiftBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isCommandExecutionSuspended) return;

            // Each combo item's Tag holds the shift amount, converted to a byte for HueShift.
            byte value = Convert.ToByte((hueShiftBox.SelectedItem as ComboBoxItem).Tag);

            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.HueShift = value;
                }));
        }

        private void FadeOutUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isCommandExecutionSuspended) return;

            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.FadeOutDelay = (double)control.Value;
                }));
        }

        /// <summary>
        /// After the command, the fade widgets are refreshed so the delay box is enabled or
        /// disabled to match the new mode.
        /// </summary>
        private void FadeOutBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isCommandExecutionSuspended) return;

            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.FadeOutMode = (GridSimulation.EFadeMode)fadeOutBox.SelectedIndex;
                }));

            updateFadeValues();
        }

        private void FadeInUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isCommandExecutionSuspended) return;

            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(m_receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.FadeInDelay = (double)control.Value;
                }));
        }

        private void FadeInBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isCommandExecutionSuspended) return;

            // this.Receptors is the same list as m_receptors, so this affects the same receptors
            // as the other fade handlers.
            CommandKeeper.execute(new LE2.Controller.Command.ChangeReceptorsCommand(this.Receptors, m_simulation.Model,
                (Receptor r) =>
                {
                    r.FadeInMode = (GridSimulation.EFadeMode)fadeInBox.SelectedIndex;
                }));

            updateFadeValues();
        }

        /// <summary>
        /// Switches the visible grid to the master, and only when this grid has one.
        /// </summary>
        private void gotoMasterBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_simulation != null && m_simulation.Model.Master != null)
                OverallControl.VisibleSimulation = m_simulation.Model.Master;
        }

        /// <summary>
        /// Unlinks this grid from its master through an undoable command; errors are reported
        /// rather than thrown.
        /// </summary>
        private void unlinkMasterBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_simulation != null && m_simulation.Model.Master != null)
            {
                try
                {
                    CommandKeeper.execute(new UnLinkGridFromMasterCommand(m_simulation.Model, OverallControl.MainView));
                }
                catch (Exception exception)
                {
                    OverallControl.MainView.EventHandler.onError("Error unlinking grid", exception);
                }
            }
        }

        /// <summary>
        /// Runs UnLinkGridValuesFromMasterCommand, the values-only unlink offered for full links;
        /// errors are reported the same way.
        /// </summary>
        private void UnlinkMasterValuesBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_simulation != null && m_simulation.Model.Master != null)
            {
                try
                {
                    CommandKeeper.execute(new UnLinkGridValuesFromMasterCommand(m_simulation.Model, OverallControl.MainView));
                }
                catch (Exception exception)
                {
                    OverallControl.MainView.EventHandler.onError("Error unlinking grid", exception);
                }
            }
        }
    }
}
