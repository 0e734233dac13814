/*
 * Renders a grid simulation as a zoomable canvas of squares in one of two modes chosen at
 * construction. The full-size mode is an editor with scroll buttons, row and column selectors,
 * notes and pooled receptor controls. The overview mode is a shrunken map that paints receptors
 * into one image and turns clicks into scroll requests. Both modes share one view model, which
 * carries the visible work zone: the full-size view reports scroll fractions and the overview
 * draws them as a rectangle. Setting Simulation and then becoming visible runs a one-time
 * initialization, and onDelete undoes it. Model y grows upward while screen y grows downward, so
 * coordinate code flips rows with Height - y - 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LE.Model;
using LE2.Controller.Command;
using System.Windows.Controls.Primitives;

using System.Windows.Interop;
using LE2.Controller.Grid;

namespace LE2.View.Grid
{
    public partial class GridSimulationControl : UserControl
    {
        /// <summary>
        /// Raised from a double-click that lands on an item belonging to the other edit mode. The
        /// listener decides whether EditMode really changes; the double-click handler then checks
        /// the result.
        /// </summary>
        public delegate void RequestChangeEditModeHandler(GridSimulationControl.EEditMode newEditMode);

        public event RequestChangeEditModeHandler RequestChangeEditMode;

        public delegate void DeletedHandler();

        /// <summary>
        /// Raised near the end of onDelete, after subscriptions are removed and all item controls
        /// have been detached.
        /// </summary>
        public event DeletedHandler Deleted;

        /// <summary>
        /// Raised by gridView_UpdateCanScrolls, after the scroll buttons and selector strips have
        /// been shown or hidden, with this control as the argument.
        /// </summary>
        public event UpdateCanScrollsHandler UpdateCanScrolls;

        public delegate void UpdateCanScrollsHandler(GridSimulationControl control);

        /// <summary>
        /// In grid mode neither emitters nor receptors are Active. Each of the other two modes
        /// activates one kind of item and raises its panel above the other.
        /// </summary>
        public enum EEditMode
        {
            emitters,
            receptors,
            grid
        };

        /// <summary>
        /// Pixel size of the whole grid, recomputed by updateSize from the simulation's dimensions.
        /// The 800 default holds only until then, and the change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register("ContentHeight", typeof(double), typeof(GridSimulationControl), new FrameworkPropertyMetadata(800.0, new PropertyChangedCallback(ContentHeightChanged)));

        public static readonly DependencyProperty ContentWidthProperty = DependencyProperty.Register("ContentWidth", typeof(double), typeof(GridSimulationControl), new FrameworkPropertyMetadata(800.0));

        /// <summary>
        /// Static pool of detached receptor controls shared by every instance. Hiding or deleting
        /// one grid lets any grid reuse its controls. Controls enter only through
        /// releaseReceptorControl, with their owner and receptor cleared.
        /// </summary>
        static Stack<GridReceptorControl> m_receptorControls = new Stack<GridReceptorControl>();

        /// <summary>
        /// Pixel width of one square. It starts at the base constant and is replaced by updateSize;
        /// every pixel/grid conversion in this class divides or multiplies by it.
        /// </summary>
        double m_squareWidth = LE.View.ViewConstants.GRID_SQUARE_WIDTH;

        /// <summary>
        /// Cached copy of the model's zoom. ZoomFactor uses it for its no-change check, and note
        /// placement uses it to convert to unzoomed coordinates.
        /// </summary>
        double m_zoomFactor = 1.0;

        /// <summary>
        /// While set, refreshGrid recomputes the work zone from gridView's scroll state. It is set
        /// initially, after a zoom, and when the current simulation changes.
        /// </summary>
        bool m_isVisibleWorkZoneDirty = true;

        /// <summary>
        /// Keeps the position tooltip showing while the pointer hovers a row or column selector
        /// strip.
        /// </summary>
        bool m_isMouseOverRowColSelector;

        /// <summary>
        /// True from a mouse-down on a selector strip until the next left button up, which also
        /// releases the strip's mouse capture.
        /// </summary>
        bool m_isSelectingRowCol;

        /// <summary>
        /// One animation object reused by every fade in show. Its Completed handler collapses the
        /// control when a fade ends at zero opacity.
        /// </summary>
        DoubleAnimation m_visibilityAnimation = new DoubleAnimation();

        /// <summary>
        /// Set once by doFullInit. refreshValues and onDelete check it so they touch only state
        /// that initialization created.
        /// </summary>
        bool m_isInitialized;

        /// <summary>
        /// Overview only: makes the next refreshGrid redraw the receptor image. It starts true, so
        /// the first refresh always draws it.
        /// </summary>
        bool m_needToUpdateReceptorImage = true;

        /// <summary>
        /// Full-size only: makes the next refreshGrid acquire controls for receptors inside the
        /// visible range.
        /// </summary>
        bool m_needToUpdateVisibleReceptors = true;

        /// <summary>
        /// Fixture fill mode shows a cross cursor and keeps the position tooltip updating on every
        /// mouse move.
        /// </summary>
        bool m_isInFixtureFillMode;

        /// <summary>
        /// Created lazily by updatePositionTooltip and set back to null by hidePositionToolTip, so
        /// a non-null value means the tooltip is showing.
        /// </summary>
        ToolTip m_positionToolTip;

        private GridSimulationControl.EEditMode m_editMode;

        private List<GridEmitterControl> m_emitters = new List<GridEmitterControl>();

        private List<GridReceptorControl> m_receptors = new List<GridReceptorControl>();

        private static System.Windows.Media.Brush m_overviewBgBrush;

        private System.Windows.Media.Brush m_fullSizeBgBrush;

        public GridSimulationControl.EEditMode EditMode
        {
            get
            {
                return this.m_editMode;
            }
            set
            {
                if (this.m_editMode == value)
                {
                    return;
                }
                // The panel whose items are being edited goes on top. Emitters mode gives
                // emittersPanel z-index 1 and receptorsPanel 0; receptors and grid modes use the
                // reverse.
                int zIndex = 0;
                int receptorsZIndex = 1;
                if (value == GridSimulationControl.EEditMode.emitters)
                {
                    zIndex = 1;
                    receptorsZIndex = 0;
                }
                Panel.SetZIndex(this.emittersPanel, zIndex);
                Panel.SetZIndex(this.receptorsPanel, receptorsZIndex);
                foreach (GridEmitterControl gridEmitterControl in this.m_emitters)
                {
                    gridEmitterControl.Active = (value == GridSimulationControl.EEditMode.emitters);
                }
                foreach (GridReceptorControl gridReceptorControl in this.m_receptors)
                {
                    gridReceptorControl.Active = (value == GridSimulationControl.EEditMode.receptors);
                }
                this.m_editMode = value;
                // Runs only on a real mode change, because of the early return above. It clears
                // IsSelected on every model emitter and receptor, so no selection carries over
                // from the previous mode.
                this.deselectAll();
            }
        }

        /// <summary>
        /// Starts as a null-object controller, and the Controller setter turns null into a new one.
        /// Calls such as Controller.onMouseDown therefore never need a null check.
        /// </summary>
        private LE2.Controller.Grid.GridSimulationController m_controller = new LE2.Controller.Grid.NullGridSimulationController();

        /// <summary>
        /// Anchor corner of the rubber-band selection, in panel pixels. showSelectionRange copies
        /// it from the last left mouse-down.
        /// </summary>
        private System.Windows.Point m_selectioRangeStartPos = new System.Windows.Point(0.0, 0.0);

        private System.Windows.Point m_lastMouseDownPos = new System.Windows.Point(0.0, 0.0);

        /// <summary>
        /// Holds one 4-byte pixel per grid square. m_activationImage stretches it over the whole
        /// panel.
        /// </summary>
        private MyWriteableBitmap m_activationBitmap;

        private Image m_activationImage;

        /// <summary>
        /// Starting value, 0 to 3, of the rotating argument passed to receptor controls'
        /// refreshValues. It advances by one on each refreshGrid.
        /// </summary>
        private int m_quarterRefreshIndex;

        private bool m_isOverview;

        /// <summary>
        /// Visible range in model squares, widened by a margin in VisibleWorkZoneChange. After the
        /// row flip there, m_firstVisibleY is the highest visible row and m_lastVisibleY the
        /// lowest.
        /// </summary>
        private int m_firstVisibleX;

        private int m_firstVisibleY;

        private int m_lastVisibleX;

        private int m_lastVisibleY;

        /// <summary>
        /// Maps model (x, y) to the receptor control placed there. Only receptors that have been
        /// inside the visible range get a control, so most cells are null.
        /// </summary>
        private GridReceptorControl[,] m_receptorGrid;

        private LE2.Model.Grid.GridSimulation m_simulation;

        private GridSimulationViewModel m_simulationViewModel;

        private GridSimulationSelectionRangeControl m_selectionRangeControl;

        /// <summary>
        /// Right-drag anchor: the pointer position in gridView when the right button went down. It
        /// works together with the two saved offsets below.
        /// </summary>
        private System.Windows.Point m_startScrollPosition;

        private double m_startScrollHorizontalOffset;

        private double m_startScrollVerticalOffset;

        /// <summary>
        /// True while the right button drags the view. Both it and m_isSelecting share the panel's
        /// mouse capture, and capture is released only when neither drag is still running.
        /// </summary>
        private bool m_isScrolling;

        /// <summary>
        /// True while a left-button drag inside the panel is selecting. handleScrollSelection runs
        /// on each move while it is set.
        /// </summary>
        private bool m_isSelecting;

        /// <summary>
        /// Resizes every receptor control. setZoomFactor schedules it one second out instead of
        /// running it inline, and onDelete disposes it.
        /// </summary>
        private SnappyFiltering.DeferredAction m_resizeReceptorAction;

        public GridSimulationControl(bool isOverview)
        {
            this.InitializeComponent();
            this.m_isOverview = isOverview;
            // Grid mode is set directly on the field, bypassing the EditMode setter; that setter
            // would deselect items in a simulation that does not exist yet.
            this.m_editMode = GridSimulationControl.EEditMode.grid;
            this.Focusable = true;
            // updateReceptorsSizes runs only when the deferred action fires.
            this.m_resizeReceptorAction = SnappyFiltering.DeferredAction.Create(delegate
            {
                this.updateReceptorsSizes();
            });
            // Scroll, selector and mouse-leave handlers are wired only in full-size mode. The
            // overview hides its scroll buttons and tooltip instead.
            if (!this.m_isOverview)
            {
                this.SnapsToDevicePixels = true;
                this.MouseLeave += this.GridSimulationControl_MouseLeave;
                this.gridView.UpdateCanScrolls += this.gridView_UpdateCanScrolls;
                this.gridView.ScrollChanged += this.GridView_ScrollChanged;
                this.scrollDownBtn.Click += this.scrollDownBtn_Click;
                this.scrollUpBtn.Click += this.scrollUpBtn_Click;
                this.scrollLeftBtn.Click += this.scrollLeftBtn_Click;
                this.scrollRightBtn.Click += this.scrollRightBtn_Click;
                this.bottomColumnSelectorGrid.MouseLeftButtonDown += this.ColumnSelectorGrid_MouseDown;
                this.bottomColumnSelectorGrid.MouseMove += this.ColumnSelectorGrid_MouseMove;
                this.bottomColumnSelectorGrid.MouseLeave += this.ColRowSelectorGrid_MouseLeave;
                this.topColumnSelectorGrid.MouseLeftButtonDown += this.ColumnSelectorGrid_MouseDown;
                this.topColumnSelectorGrid.MouseMove += this.ColumnSelectorGrid_MouseMove;
                this.topColumnSelectorGrid.MouseLeave += this.ColRowSelectorGrid_MouseLeave;
                this.leftRowSelectorGrid.MouseLeftButtonDown += this.RowSelectorGrid_MouseLeftButtonDown;
                this.leftRowSelectorGrid.MouseMove += this.RowSelectorGrid_MouseMove;
                this.leftRowSelectorGrid.MouseLeave += this.ColRowSelectorGrid_MouseLeave;
                this.rightRowSelectorGrid.MouseLeftButtonDown += this.RowSelectorGrid_MouseLeftButtonDown;
                this.rightRowSelectorGrid.MouseMove += this.RowSelectorGrid_MouseMove;
                this.rightRowSelectorGrid.MouseLeave += this.ColRowSelectorGrid_MouseLeave;
            }
            else
            {
                this.updateCanScrollVisibility(this.scrollDownBtn, false);
                this.updateCanScrollVisibility(this.scrollUpBtn, false);
                this.updateCanScrollVisibility(this.scrollRightBtn, false);
                this.updateCanScrollVisibility(this.scrollLeftBtn, false);
                this.ToolTip = null;
            }
            // Wired in both modes. IsVisibleChanged runs the deferred first initialization, and
            // panel size changes keep the activation image matching the panel.
            this.IsVisibleChanged += this.GridSimulationControl_IsVisibleChanged;
            this.panel.SizeChanged += this.panel_SizeChanged;
            // A fade that ends at opacity 0 was a hide. Collapsing the control then removes it
            // from layout; a fade-in ends at 1 and leaves Visibility alone.
            this.m_visibilityAnimation.Completed += delegate (object a, EventArgs b)
            {
                if (base.Opacity == 0.0)
                {
                    this.Visibility = Visibility.Collapsed;
                }
            };
            this.hidePositionToolTip();
        }

        /// <summary>
        /// Takes an inclusive range of model squares and places highlightRect over it, flipping
        /// rows first. In a 10-row grid, row 3 gives y1 = y2 = 6: top is 6 squares down and the
        /// height is one square. For a full column (0 to Height-1), y1 becomes Height-1 and y2
        /// becomes 0, which covers the whole height.
        /// </summary>
        private void highlight(int x1, int y1, int x2, int y2)
        {
            y1 = this.m_simulation.Height - y1 - 1;
            y2 = this.m_simulation.Height - y2 - 1;
            this.highlightRect.Visibility = Visibility.Visible;
            Canvas.SetLeft(this.highlightRect, (double)x1 * this.m_squareWidth);
            Canvas.SetTop(this.highlightRect, (double)y2 * this.m_squareWidth);
            // One square is added to each size because both ends of the range are inclusive.
            this.highlightRect.Width = (double)(x2 - x1) * this.m_squareWidth + this.m_squareWidth;
            this.highlightRect.Height = (double)(y1 - y2) * this.m_squareWidth + this.m_squareWidth;
        }

        private void ColRowSelectorGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.highlightRect.Visibility = Visibility.Collapsed;
            this.m_isMouseOverRowColSelector = false;
            this.hidePositionToolTip();
        }

        /// <summary>
        /// Highlights the whole row under the pointer. While a drag that began on a selector
        /// continues, it also passes each new row to the controller.
        /// </summary>
        private void RowSelectorGrid_MouseMove(object sender, MouseEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            this.highlight(0, y, this.m_simulation.Width - 1, y);
            if (this.m_isSelectingRowCol)
            {
                // Passes the flags (true, false), where the mouse-down handler passes (false,
                // true) for the first row; the controller interprets them.
                this.Controller.selectRow(y, true, false);
            }
            this.m_isMouseOverRowColSelector = true;
            this.updatePositionTooltip(e);
        }

        private void ColumnSelectorGrid_MouseMove(object sender, MouseEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            this.highlight(x, 0, x, this.m_simulation.Height - 1);
            if (this.m_isSelectingRowCol)
            {
                this.Controller.selectColumn(x, true, false);
            }
            this.m_isMouseOverRowColSelector = true;
            this.updatePositionTooltip(e);
        }

        /// <summary>
        /// Starts a row selection at the pressed row and captures the mouse, so move events keep
        /// reaching the strip even beyond its edges. OnPreviewMouseLeftButtonUp releases the
        /// capture.
        /// </summary>
        private void RowSelectorGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            this.Controller.selectRow(y, false, true);
            (sender as System.Windows.FrameworkElement).CaptureMouse();
            this.m_isSelectingRowCol = true;
        }

        /// <summary>
        /// Column counterpart of the row mouse-down: it selects the pressed column with the same
        /// flag pattern and captures the mouse until the left button is released.
        /// </summary>
        private void ColumnSelectorGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            this.Controller.selectColumn(x, false, true);
            (sender as System.Windows.FrameworkElement).CaptureMouse();
            this.m_isSelectingRowCol = true;
        }

        /// <summary>
        /// Clears the border's brushes and centers the panel vertically.
        /// </summary>
        public void useTransparentBackground()
        {
            this.containerBorder.BorderBrush = null;
            this.containerBorder.Background = null;
            this.panel.VerticalAlignment = VerticalAlignment.Center;
        }

        public bool CanScroll
        {
            get
            {
                return this.gridView.CanScroll;
            }
        }

        /// <summary>
        /// Forwards the key to gridView and returns processKeyDown's result unchanged.
        /// </summary>
        public bool onKeyDown(KeyEventArgs e)
        {
            return this.gridView.processKeyDown(e.Key);
        }

        /// <summary>
        /// The flag is stored on the model, not on this control, so every view of the same
        /// simulation reads the same value.
        /// </summary>
        public bool IsNoteVisible
        {
            get
            {
                return this.m_simulation.IsNotesVisible;
            }
            set
            {
                this.m_simulation.IsNotesVisible = value;
            }
        }

        /// <summary>
        /// Makes notes visible first so the new note is seen, and places it inside the current
        /// viewport. The note is added by executing an AddGridNoteCommand through CommandKeeper
        /// rather than by editing the model directly, and then its editor is opened.
        /// </summary>
        public void addNote()
        {
            this.IsNoteVisible = true;
            System.Windows.Point bestPositionToInsertNote = this.getBestPositionToInsertNote();
            LE2.Model.Grid.GridNote gridNote = new LE2.Model.Grid.GridNote
            {
                X = bestPositionToInsertNote.X,
                Y = bestPositionToInsertNote.Y,
                Text = this.randomNewNodeText(),
                Scale = 1.0 / this.m_zoomFactor
            };
            LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.AddGridNoteCommand(this.m_simulation, gridNote, this.m_simulationViewModel.Console.OverallControl));
            this.noteOverlay.editNote(gridNote);
        }

        /// <summary>
        /// Returns one of twelve fixed placeholder strings, chosen by a new Random instance on each
        /// call.
        /// </summary>
        private string randomNewNodeText()
        {
            Random random = new Random();
            string[] texts = new string[]
            {
                "Brighter please",
                "What is HSL?",
                "Please type carefully",
                "Type your note",
                "Hard stuff",
                "Brilliant idea",
                "I wanted to say...",
                "Type like you mean it",
                "Siri, turn on the lights",
                "Next big thing",
                "I'm hungry",
                "Time for a break"
            };
            return texts[random.Next(texts.Length)];
        }

        /// <summary>
        /// Requires a non-null value, since it is dereferenced at once. Only the current-simulation
        /// handler is subscribed here; onDelete removes it. Model event subscriptions wait for
        /// doFullInit, which runs now if the control is visible and otherwise on the first
        /// IsVisibleChanged.
        /// </summary>
        public GridSimulationViewModel Simulation
        {
            get
            {
                return this.m_simulationViewModel;
            }
            set
            {
                this.m_simulationViewModel = value;
                this.m_simulation = value.Model;
                this.m_simulationViewModel.IsCurrentSimulationChange += this.m_simulationViewModel_IsCurrentSimulationChange;
                this.m_zoomFactor = this.m_simulation.ZoomFactor;
                if (!this.m_isOverview)
                {
                    this.noteOverlay.setModel(this.m_simulation, this.m_simulationViewModel.Console.OverallControl);
                }
                if (this.IsVisible)
                {
                    this.doFullInit();
                }
            }
        }

        /// <summary>
        /// Runs the full initialization once, the first time the control becomes visible after
        /// Simulation has been set.
        /// </summary>
        private void GridSimulationControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.m_isInitialized && this.m_simulation != null && this.IsVisible)
            {
                this.doFullInit();
            }
        }

        /// <summary>
        /// Sets the flag first, so IsVisibleChanged cannot start a second initialization and
        /// onDelete knows which subscriptions exist. initGrid must run before populate, because it
        /// allocates m_receptorGrid and computes m_squareWidth, which addEmitterControl uses for
        /// sizing.
        /// </summary>
        private void doFullInit()
        {
            this.m_isInitialized = true;
            this.initGrid();
            this.m_simulation.EmitterAdded += this.m_simulation_EmitterAdded;
            this.m_simulation.EmitterDeleted += this.m_simulation_EmitterDeleted;
            this.m_simulationViewModel.ReceptorAdded += this.m_simulation_ReceptorAdded;
            this.m_simulationViewModel.ReceptorsDeleted += this.m_simulation_ReceptorsDeleted;
            this.m_simulationViewModel.ReceptorsMoved += this.m_simulation_ReceptorsMoved;
            this.populate();
        }

        /// <summary>
        /// The unsubscriptions inside the check match those made by doFullInit and initGrid, so
        /// they run only if initialization happened. Receptor controls go back to the shared pool
        /// and emitter controls lose their emitter. Afterwards m_simulation and
        /// m_simulationViewModel are null, and most members of this control must not be called
        /// again.
        /// </summary>
        public void onDelete()
        {
            if (this.m_isInitialized)
            {
                this.m_simulation.EmitterAdded -= this.m_simulation_EmitterAdded;
                this.m_simulation.EmitterDeleted -= this.m_simulation_EmitterDeleted;
                this.m_simulationViewModel.ReceptorAdded -= this.m_simulation_ReceptorAdded;
                this.m_simulationViewModel.ReceptorsDeleted -= this.m_simulation_ReceptorsDeleted;
                this.m_simulationViewModel.ReceptorsMoved -= this.m_simulation_ReceptorsMoved;
                this.m_simulationViewModel.VisibleWorkZoneChange -= this.m_simulationViewModel_VisibleWorkZoneChange;
            }
            this.m_simulationViewModel.IsCurrentSimulationChange -= this.m_simulationViewModel_IsCurrentSimulationChange;
            if (!this.m_isOverview)
            {
                this.m_simulationViewModel.ScrollToSquareRequest -= this.m_simulationViewModel_ScrollToSquareRequest;
            }
            this.noteOverlay.onDelete();
            this.releaseReceptorControls();
            foreach (GridEmitterControl gridEmitterControl in this.m_emitters)
            {
                gridEmitterControl.Emitter = null;
            }
            this.m_emitters.Clear();
            this.emittersPanel.Children.Clear();
            this.receptorsPanel.Children.Clear();
            this.m_simulation = null;
            this.m_simulationViewModel = null;
            this.Controller = null;
            if (this.Deleted != null)
            {
                this.Deleted();
            }
            this.m_resizeReceptorAction.Dispose();
            this.m_resizeReceptorAction = null;
        }

        /// <summary>
        /// Creates an emitter control for every emitter right away. For receptors it only
        /// subscribes and sets a redraw flag; receptor controls are created later by refreshGrid,
        /// and only for the visible range.
        /// </summary>
        private void populate()
        {
            foreach (LE2.Model.Grid.Emitter emitter in this.m_simulation.EmittersCopy)
            {
                this.addEmitterControl(emitter);
            }
            foreach (LE2.Model.Grid.Receptor receptor in this.m_simulation.ReceptorsCopy)
            {
                this.addReceptorControl(receptor);
            }
        }

        /// <summary>
        /// Switches to the cross cursor. The position tooltip then follows the mouse until
        /// exitFixtureFillMode clears the flag and hides it.
        /// </summary>
        public void enterFixtureFillMode()
        {
            this.m_isInFixtureFillMode = true;
            this.updateCursor();
        }

        public void exitFixtureFillMode()
        {
            this.m_isInFixtureFillMode = false;
            this.updateCursor();
            this.hidePositionToolTip();
        }

        /// <summary>
        /// Priority order: right-drag scrolling wins over fill mode. Otherwise the cursor is
        /// cleared so the inherited one applies.
        /// </summary>
        private void updateCursor()
        {
            if (this.m_isScrolling)
            {
                this.Cursor = Cursors.ScrollAll;
                return;
            }
            if (this.m_isInFixtureFillMode)
            {
                this.Cursor = Cursors.Cross;
                return;
            }
            this.Cursor = null;
        }

        /// <summary>
        /// Clears selection on every model emitter and receptor, including those outside the
        /// visible range that have no control.
        /// </summary>
        private void deselectAll()
        {
            foreach (LE2.Model.Grid.Emitter emitter in this.m_simulation.Emitters)
            {
                emitter.IsSelected = false;
            }
            foreach (LE2.Model.Grid.Receptor receptor in this.m_simulation.Receptors)
            {
                receptor.IsSelected = false;
            }
        }

        public double ContentHeight
        {
            get
            {
                return (double)base.GetValue(ContentHeightProperty);
            }
            set
            {
                base.SetValue(ContentHeightProperty, value);
            }
        }

        private static void ContentHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public double ContentWidth
        {
            get
            {
                return (double)base.GetValue(ContentWidthProperty);
            }
            set
            {
                base.SetValue(ContentWidthProperty, value);
            }
        }

        public LE2.Controller.Grid.GridSimulationController Controller
        {
            get
            {
                return this.m_controller;
            }
            // A null value becomes a fresh null controller, so m_controller is never null;
            // onDelete relies on this when it assigns null.
            set
            {
                if (value == null)
                {
                    value = new LE2.Controller.Grid.NullGridSimulationController();
                }
                this.m_controller = value;
            }
        }

        /// <summary>
        /// Fades in to opacity 1 over 150 ms, or out to 0 over 300 ms. Hiding deselects everything
        /// and returns all receptor controls to the pool, so showing marks the visible receptors
        /// for re-creation. Showing also sets Visibility first, so the fade-in can be seen.
        /// SnapshotAndReplace starts each fade from the current animated opacity.
        /// </summary>
        public void show(bool isVisible)
        {
            double to = 0.0;
            double milliseconds = 300.0;
            if (isVisible)
            {
                this.m_needToUpdateVisibleReceptors = true;
                this.Visibility = Visibility.Visible;
                to = 1.0;
                milliseconds = 150.0;
            }
            else
            {
                this.deselectAll();
                this.releaseReceptorControls();
            }
            this.m_visibilityAnimation.To = new double?(to);
            this.m_visibilityAnimation.Duration = TimeSpan.FromMilliseconds(milliseconds);
            this.BeginAnimation(UIElement.OpacityProperty, this.m_visibilityAnimation, HandoffBehavior.SnapshotAndReplace);
        }

        public event EventHandler<double> ZoomFactorChanged;

        /// <summary>
        /// The getter reads the model. The setter bounds the value with restrainValue to 0.3
        /// through 1.0 and compares it against the cached m_zoomFactor: an equal value does nothing
        /// and raises no event. Otherwise it applies the zoom and raises ZoomFactorChanged with the
        /// bounded value.
        /// </summary>
        public double ZoomFactor
        {
            get
            {
                return this.m_simulation.ZoomFactor;
            }
            set
            {
                value = LE.Model.Constants.restrainValue(value, 0.3, 1.0);
                if (this.m_zoomFactor == value)
                {
                    return;
                }
                this.setZoomFactor(value);
                EventHandler<double> zoomFactorChanged = this.ZoomFactorChanged;
                if (zoomFactorChanged == null)
                {
                    return;
                }
                zoomFactorChanged(this, value);
            }
        }

        /// <summary>
        /// updateSize runs first because every later step uses the new m_squareWidth. Nulling the
        /// full-size brush makes createBackgroundBrush rebuild the tile at the new square size.
        /// Emitters are resized and placed now. Receptors are placed now but resized one second
        /// later through the deferred action. The two flags make the next refreshGrid recompute the
        /// visible range and its receptor controls.
        /// </summary>
        private void setZoomFactor(double zoom)
        {
            this.m_simulation.ZoomFactor = zoom;
            this.m_zoomFactor = zoom;
            this.updateSize();
            this.m_fullSizeBgBrush = null;
            this.createBackgroundBrush();
            foreach (GridEmitterControl gridEmitterControl in this.m_emitters)
            {
                gridEmitterControl.Width = this.m_squareWidth;
                gridEmitterControl.Height = this.m_squareWidth;
                this.setSquarePositionFromModelPosition(gridEmitterControl, gridEmitterControl.Emitter.Position.X, gridEmitterControl.Emitter.Position.Y);
            }
            this.updateReceptorsPositions();
            this.m_resizeReceptorAction.Defer(TimeSpan.FromMilliseconds(1000.0));
            this.m_needToUpdateVisibleReceptors = true;
            this.m_isVisibleWorkZoneDirty = true;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) > ModifierKeys.None)
            {
                // Only with Ctrl held. A wheel delta of 120 changes the zoom by 120/1800, about
                // 0.067, before the setter bounds it; base.OnMouseWheel is still called either
                // way.
                this.ZoomFactor += e.Delta / 1800.0;
                e.Handled = true;
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Moves every existing receptor control to its receptor's square at the current square
        /// width. Controls exist only for receptors that have been visible.
        /// </summary>
        private void updateReceptorsPositions()
        {
            foreach (GridReceptorControl gridReceptorControl in this.m_receptors)
            {
                LE.Model.IntPoint position = gridReceptorControl.Receptor.Position;
                this.setSquarePositionFromModelPosition(gridReceptorControl, position.X, position.Y);
            }
        }

        /// <summary>
        /// Run by the deferred action after a zoom, so receptor controls keep their old size until
        /// it fires.
        /// </summary>
        private void updateReceptorsSizes()
        {
            foreach (GridReceptorControl gridReceptorControl in this.m_receptors)
            {
                gridReceptorControl.setWidth(this.m_squareWidth);
            }
        }

        /// <summary>
        /// Returns null when there is no simulation, when the receptor lies beyond Width or Height,
        /// or when its cell already holds a control for another receptor; the same receptor gets
        /// its existing control back. Otherwise it takes a control from the pool, adds it to the
        /// panel, and sets Active and z-order from the edit mode. The control is then bound, sized,
        /// and recorded in both m_receptorGrid and m_receptors.
        /// </summary>
        private GridReceptorControl acquireReceptorControlFor(LE2.Model.Grid.Receptor receptor)
        {
            if (this.m_simulation == null || receptor.Position.X >= this.m_simulation.Width || receptor.Position.Y >= this.m_simulation.Height)
            {
                return null;
            }
            if (this.m_receptorGrid[receptor.Position.X, receptor.Position.Y] != null)
            {
                if (this.m_receptorGrid[receptor.Position.X, receptor.Position.Y].Receptor == receptor)
                {
                    return this.m_receptorGrid[receptor.Position.X, receptor.Position.Y];
                }
                return null;
            }
            else
            {
                GridReceptorControl gridReceptorControl = GridSimulationControl.newReceptorControl();
                this.receptorsPanel.Children.Add(gridReceptorControl);
                gridReceptorControl.Active = (this.EditMode == GridSimulationControl.EEditMode.receptors);
                int zIndex = gridReceptorControl.Active ? 1 : 0;
                Panel.SetZIndex(gridReceptorControl, zIndex);
                gridReceptorControl.GridSimulationControl = this;
                gridReceptorControl.Receptor = receptor;
                gridReceptorControl.setWidth(this.m_squareWidth);
                this.m_receptorGrid[receptor.Position.X, receptor.Position.Y] = gridReceptorControl;
                this.m_receptors.Add(gridReceptorControl);
                return gridReceptorControl;
            }
        }

        /// <summary>
        /// Clears each grid cell using the control's receptor position before returning the control
        /// to the pool. The order matters: releaseReceptorControl sets Receptor to null, after
        /// which the position could not be read.
        /// </summary>
        private void releaseReceptorControls()
        {
            this.receptorsPanel.Children.Clear();
            foreach (GridReceptorControl receptorControl in this.m_receptors)
            {
                this.m_receptorGrid[receptorControl.Receptor.Position.X, receptorControl.Receptor.Position.Y] = null;
                GridSimulationControl.releaseReceptorControl(receptorControl);
            }
            this.m_receptors.Clear();
        }

        /// <summary>
        /// Returns the model square at the viewport's center, flipping the row. With horizontal
        /// offset 200, viewport width 400 and square width 20, x = 400 / 20 = 20. With vertical
        /// offset 100, height 300 and Height 40, y = 250 / 20 = 12.5, and the result row is
        /// (int)(40 - 12.5) = 27.
        /// </summary>
        public LE.Model.IntPoint getBestPositionToInsertItem()
        {
            double x = (this.gridView.HorizontalOffset + this.gridView.ViewportWidth / 2.0) / this.m_squareWidth;
            double y = this.gridView.VerticalOffset + this.gridView.ViewportHeight / 2.0;
            y /= this.m_squareWidth;
            return new LE.Model.IntPoint((int)x, (int)((double)this.m_simulation.Height - y));
        }

        /// <summary>
        /// Picks the point a third of the way across and 1/2.5 of the way down the viewport,
        /// measures y up from the bottom, and divides both by the zoom to get unzoomed note
        /// coordinates. With zoom 0.5, square width 10, Height 50, zero offsets and a 300×250
        /// viewport, the point is (100, 100) and the note position is (200, 800).
        /// </summary>
        private System.Windows.Point getBestPositionToInsertNote()
        {
            double x = this.gridView.HorizontalOffset + this.gridView.ViewportWidth / 3.0;
            double y = this.gridView.VerticalOffset + this.gridView.ViewportHeight / 2.5;
            return new System.Windows.Point(x / this.m_zoomFactor, ((double)this.m_simulation.Height * this.m_squareWidth - y) / this.m_zoomFactor);
        }

        /// <summary>
        /// Does nothing until initialization has run. VisibleWorkZoneChange also calls it after
        /// moving the visible range.
        /// </summary>
        public void refreshValues()
        {
            if (this.m_isInitialized)
            {
                this.refreshGrid();
            }
        }

        /// <summary>
        /// Ignores null emitters and emitters that do not belong to the current simulation.
        /// </summary>
        public void scrollToEmitter(LE2.Model.Grid.Emitter emitter)
        {
            if (emitter == null || !this.m_simulation.Emitters.Contains(emitter))
            {
                return;
            }
            this.scrollToSquare(emitter.Position.X, emitter.Position.Y);
        }

        /// <summary>
        /// Ignores null receptors and receptors that do not belong to the current simulation.
        /// </summary>
        public void scrollToReceptor(LE2.Model.Grid.Receptor receptor)
        {
            if (receptor == null || !this.m_simulation.Receptors.Contains(receptor))
            {
                return;
            }
            this.scrollToSquare(receptor.Position.X, receptor.Position.Y);
        }

        /// <summary>
        /// Note coordinates are unzoomed and measured up from the bottom. They are turned into
        /// content pixels using the base square width times Height, then multiplied by the zoom,
        /// mirroring getBestPositionToInsertNote.
        /// </summary>
        public void scrollToNote(LE2.Model.Grid.GridNote note, bool center = false)
        {
            if (note == null || !this.m_simulation.Notes.Contains(note))
            {
                return;
            }
            this.scrollToPos(note.X * this.m_zoomFactor, (LE.View.ViewConstants.GRID_SQUARE_WIDTH * (double)this.m_simulation.Height - note.Y) * this.m_zoomFactor, center);
        }

        private void m_simulationViewModel_ScrollToSquareRequest(int x, int y)
        {
            this.scrollToSquare(x, y);
        }

        /// <summary>
        /// Converts the column to pixels directly and the row through Height - y, so higher model
        /// rows map to smaller vertical offsets.
        /// </summary>
        public void scrollToSquare(int x, int y)
        {
            this.scrollToPos((double)x * this.m_squareWidth, (double)(this.m_simulation.Height - y) * this.m_squareWidth, false);
        }

        /// <summary>
        /// Unless centering is forced, it scrolls only when the one-square target rectangle does
        /// not touch the viewport, and then centers that square. For example, with a 400-pixel-wide
        /// viewport, square width 20 and x = 1000, the new horizontal offset is 1000 + 10 - 200 =
        /// 810.
        /// </summary>
        private void scrollToPos(double x, double y, bool center)
        {
            Rect rect = new Rect(this.gridView.HorizontalOffset, this.gridView.VerticalOffset, this.gridView.ViewportWidth, this.gridView.ViewportHeight);
            if (center || !rect.IntersectsWith(new Rect(x, y, this.m_squareWidth, this.m_squareWidth)))
            {
                this.gridView.scrollTo(x + this.m_squareWidth / 2.0 - this.gridView.ViewportWidth / 2.0, y + this.m_squareWidth / 2.0 - this.gridView.ViewportHeight / 2.0);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }

        private void panel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.updateActivationImageSize();
        }

        /// <summary>
        /// The activation bitmap has one pixel per square. Keeping the image the panel's size
        /// stretches each pixel over its square.
        /// </summary>
        private void updateActivationImageSize()
        {
            if (this.m_activationImage != null)
            {
                this.m_activationImage.Width = this.panel.Width;
                this.m_activationImage.Height = this.panel.Height;
            }
        }

        /// <summary>
        /// Updates the bitmap for every square of the simulation, as used by the overview.
        /// </summary>
        private void updateActivationOverviewBitmap()
        {
            this.updateActivationOverviewBitmap(0, 0, this.m_simulation.Width - 1, this.m_simulation.Height - 1);
        }

        /// <summary>
        /// Sets the fourth byte of every 4-byte pixel to zero, row by row using the stride, the
        /// same byte that the update code sets to zero for squares without a value. It does not
        /// commit; the following updates do.
        /// </summary>
        private void clearActivationOverviewBitmap()
        {
            byte[] data = this.m_activationBitmap.Data;
            int stride = this.m_activationBitmap.Stride;
            int width = this.m_simulation.Width;
            int height = this.m_simulation.Height;
            int offset = 0;
            for (int i = 0; i < height; i++)
            {
                offset = i * stride;
                for (int j = 0; j < width; j++)
                {
                    data[offset + 3] = 0;
                    offset += 4;
                }
            }
        }

        /// <summary>
        /// Writes one pixel per model square in the inclusive range, then commits that region.
        /// Bitmap rows run top-down while model rows run bottom-up, so each model row is written to
        /// the mirrored bitmap row. The value array is indexed as [row, column].
        /// </summary>
        private void updateActivationOverviewBitmap(int x1, int y1, int x2, int y2)
        {
            double[,] values = this.m_simulation.Values;
            if (values == null)
            {
                return;
            }
            // Upper bound that magnitudes are scaled to: 100 in the overview and 150 in full size.
            int max = this.m_isOverview ? 100 : 150;
            byte[] bytes = this.m_activationBitmap.Data;
            int stride = this.m_activationBitmap.Stride;
            int width = this.m_simulation.Width;
            int height = this.m_simulation.Height;
            int offset = 0;
            for (int i = y1; i <= y2; i++)
            {
                // For example, with Height 10, stride 40 and x1 = 2, model row 0 starts at 400 -
                // 40 + 8 = 368, which is in the last bitmap row.
                offset = stride * height - stride * (i + 1) + x1 * 4;
                for (int j = x1; j <= x2; j++)
                {
                    double value = values[i, j];
                    // double.MinValue marks a square with no value; only its fourth byte is
                    // zeroed, and the other bytes keep what they held.
                    if (value == double.MinValue)
                    {
                        bytes[offset + 3] = 0;
                    }
                    else if (value > 0.0)
                    {
                        // Positive values set the second byte to 255 and the third to 0. Negative
                        // values below swap these bytes and scale their absolute value. Both pass
                        // through Constants.scale from the range 0–100 to 0–max.
                        bytes[offset + 1] = byte.MaxValue;
                        bytes[offset + 2] = 0;
                        bytes[offset + 3] = (byte)LE.Model.Constants.scale(value, 0.0, 100.0, 0.0, (double)max);
                    }
                    else
                    {
                        bytes[offset + 1] = 0;
                        bytes[offset + 2] = byte.MaxValue;
                        bytes[offset + 3] = (byte)LE.Model.Constants.scale(-value, 0.0, 100.0, 0.0, (double)max);
                    }
                    offset += 4;
                }
            }
            // The commit region is flipped the same way as the rows. For y1 = 2, y2 = 5 and Height
            // 10, it starts at bitmap row 4 and spans 4 rows.
            this.m_activationBitmap.commit(new Int32Rect(x1, height - y2 - 1, x2 - x1 + 1, y2 - y1 + 1));
        }

        /// <summary>
        /// The overview redraws the receptor image if it is flagged, then updates the whole bitmap.
        /// Full size first brings the visible range and its receptor controls up to date, then
        /// updates only that part of the bitmap and refreshes the receptor controls in it. Emitters
        /// refresh in both modes, and the rotation index advances at the end.
        /// </summary>
        private void refreshGrid()
        {
            int x = 0;
            int y = 0;
            int x2 = this.m_simulation.Width - 1;
            int y2 = this.m_simulation.Height - 1;
            if (this.m_isOverview)
            {
                if (this.m_needToUpdateReceptorImage)
                {
                    this.m_needToUpdateReceptorImage = false;
                    this.updateReceptorOverviewImage();
                }
                this.updateActivationOverviewBitmap();
            }
            else
            {
                if (this.m_isVisibleWorkZoneDirty)
                {
                    this.refreshVisibleWorkZone();
                }
                // y is the lowest visible row and y2 the highest, because after the flip in
                // VisibleWorkZoneChange m_lastVisibleY is below m_firstVisibleY.
                x = this.m_firstVisibleX;
                y = this.m_lastVisibleY;
                x2 = this.m_lastVisibleX;
                y2 = this.m_firstVisibleY;
                if (this.m_needToUpdateVisibleReceptors)
                {
                    this.updateVisibleReceptorControls();
                    this.m_needToUpdateVisibleReceptors = false;
                }
                this.updateActivationOverviewBitmap(x, y, x2, y2);
                // Each receptor control gets the next value in a 0–3 cycle, and the starting value
                // rotates on each call. If the index is 1, the first three controls get 1, 2 and 3
                // and the fourth gets 0; on the next refresh the first control gets 2.
                int quarter = this.m_quarterRefreshIndex;
                for (int i = y; i <= y2; i++)
                {
                    int height = this.m_simulation.Height;
                    for (int j = x; j <= x2; j++)
                    {
                        GridReceptorControl gridReceptorControl = this.m_receptorGrid[j, i];
                        if (gridReceptorControl != null)
                        {
                            gridReceptorControl.refreshValues(quarter);
                            quarter++;
                            if (quarter == 4)
                            {
                                quarter = 0;
                            }
                        }
                    }
                }
            }
            foreach (GridEmitterControl gridEmitterControl in this.m_emitters)
            {
                // Each emitter is told whether a receptor occupies its square, checked through the
                // model rather than through receptor controls, so it works for squares outside the
                // visible range.
                bool hasAssociatedReceptor = this.m_simulation.getReceptorAtPoint(gridEmitterControl.Emitter.Position.X, gridEmitterControl.Emitter.Position.Y) != null;
                gridEmitterControl.refreshValues(hasAssociatedReceptor);
            }
            this.m_quarterRefreshIndex = (this.m_quarterRefreshIndex + 1) % 4;
        }

        /// <summary>
        /// Scans from the lowest to the highest visible row and acquires a control for each
        /// receptor that lacks one. Controls for receptors that have left the range are not removed
        /// here. In emitters mode it then sets z-index 1 on every emitter control.
        /// </summary>
        private void updateVisibleReceptorControls()
        {
            for (int i = this.m_lastVisibleY; i <= this.m_firstVisibleY; i++)
            {
                for (int j = this.m_firstVisibleX; j <= this.m_lastVisibleX; j++)
                {
                    if (this.m_receptorGrid[j, i] == null)
                    {
                        LE2.Model.Grid.Receptor receptorAtPoint = this.m_simulation.getReceptorAtPoint(j, i);
                        if (receptorAtPoint != null)
                        {
                            this.acquireReceptorControlFor(receptorAtPoint);
                        }
                    }
                }
            }
            if (this.EditMode == GridSimulationControl.EEditMode.emitters)
            {
                foreach (GridEmitterControl control in this.m_emitters)
                {
                    Panel.SetZIndex(control, 1);
                }
            }
        }

        private bool isSquareVisible(int x, int y)
        {
            return x >= this.m_firstVisibleX && x <= this.m_lastVisibleX && y >= this.m_firstVisibleY && y <= this.m_lastVisibleY;
        }

        private void m_simulation_EmitterAdded(LE2.Model.Grid.Emitter emitter)
        {
            this.addEmitterControl(emitter);
        }

        /// <summary>
        /// In the overview, emitters are enlarged so they stay visible after the Viewbox shrinks
        /// the panel. scale is how far the content exceeds the control's size. For example, content
        /// 600×300 in a 300×300 control gives scale 2, so emitters are at least 10 pixels wide
        /// before shrinking.
        /// </summary>
        private void addEmitterControl(LE2.Model.Grid.Emitter emitter)
        {
            GridEmitterControl gridEmitterControl = new GridEmitterControl(this, this.m_isOverview);
            if (this.m_isOverview)
            {
                double scale = (base.Width > 0.0 && this.ContentWidth > 0.0) ? Math.Max(this.ContentWidth / base.Width, this.ContentHeight / base.Height) : 1.0;
                gridEmitterControl.Height = (gridEmitterControl.Width = Math.Max(5.0 * scale, this.m_squareWidth));
            }
            else
            {
                gridEmitterControl.Height = (gridEmitterControl.Width = this.m_squareWidth);
            }
            gridEmitterControl.Emitter = emitter;
            // Overview emitters are always Active. In full size, only emitters mode makes them
            // Active.
            gridEmitterControl.Active = (this.EditMode == GridSimulationControl.EEditMode.emitters || this.m_isOverview);
            this.emittersPanel.Children.Add(gridEmitterControl);
            this.m_emitters.Add(gridEmitterControl);
        }

        /// <summary>
        /// Unknown emitters are ignored. Otherwise the control leaves the list and the panel, and
        /// its Emitter is set to null.
        /// </summary>
        private void m_simulation_EmitterDeleted(LE2.Model.Grid.Emitter emitter)
        {
            GridEmitterControl gridEmitterControl = this.findEmitterControl(emitter);
            if (gridEmitterControl == null)
            {
                return;
            }
            this.m_emitters.Remove(gridEmitterControl);
            this.emittersPanel.Children.Remove(gridEmitterControl);
            gridEmitterControl.Emitter = null;
        }

        private GridEmitterControl findEmitterControl(LE2.Model.Grid.Emitter emitter)
        {
            foreach (GridEmitterControl gridEmitterControl in this.m_emitters)
            {
                if (gridEmitterControl.Emitter == emitter)
                {
                    return gridEmitterControl;
                }
            }
            return null;
        }

        private void m_simulation_ReceptorAdded(LE2.Model.Grid.Receptor receptor)
        {
            this.addReceptorControl(receptor);
        }

        /// <summary>
        /// Subscribes to the receptor's moves, then only sets a flag: the overview redraws its
        /// image, and full size acquires controls on the next refreshGrid if the receptor is
        /// visible.
        /// </summary>
        private void addReceptorControl(LE2.Model.Grid.Receptor receptor)
        {
            receptor.PositionChanged += new LE2.Model.Grid.Receptor.OnPositionChangedHandler(receptor_PositionChanged);
            if (this.m_isOverview)
            {
                this.m_needToUpdateReceptorImage = true;
                return;
            }
            this.m_needToUpdateVisibleReceptors = true;
        }

        /// <summary>
        /// Rebuilds the whole index: clears every cell, then registers each existing control at its
        /// receptor's current position and refreshes it with argument 0. This touches Width ×
        /// Height cells for any batch of moves.
        /// </summary>
        private void m_simulation_ReceptorsMoved(List<LE2.Model.Grid.Receptor> receptors)
        {
            this.m_needToUpdateReceptorImage = true;
            this.m_needToUpdateVisibleReceptors = true;
            for (int i = 0; i < this.m_simulation.Width; i++)
            {
                for (int j = 0; j < this.m_simulation.Height; j++)
                {
                    this.m_receptorGrid[i, j] = null;
                }
            }
            foreach (GridReceptorControl gridReceptorControl in this.m_receptors)
            {
                this.m_receptorGrid[gridReceptorControl.Receptor.Position.X, gridReceptorControl.Receptor.Position.Y] = gridReceptorControl;
                gridReceptorControl.refreshValues(0);
            }
        }

        /// <summary>
        /// Clears the old cell unconditionally, and fills the new cell only when this receptor
        /// already has a control. A receptor without one is picked up by the next visible-range
        /// update.
        /// </summary>
        private void receptor_PositionChanged(LE2.Model.Grid.Receptor receptor, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue)
        {
            this.m_needToUpdateReceptorImage = true;
            this.m_needToUpdateVisibleReceptors = true;
            this.m_receptorGrid[oldValue.X, oldValue.Y] = null;
            GridReceptorControl gridReceptorControl = this.findReceptorControl(receptor);
            if (gridReceptorControl != null)
            {
                this.m_receptorGrid[newValue.X, newValue.Y] = gridReceptorControl;
                gridReceptorControl.refreshValues(0);
            }
        }

        /// <summary>
        /// For each deleted receptor, it unsubscribes from its moves, and if it has a control,
        /// removes that control from the list, the grid cell, and the panel, then returns it to the
        /// pool.
        /// </summary>
        private void m_simulation_ReceptorsDeleted(IEnumerable<LE2.Model.Grid.Receptor> receptors)
        {
            this.m_needToUpdateReceptorImage = true;
            foreach (LE2.Model.Grid.Receptor receptor in receptors)
            {
                receptor.PositionChanged -= new LE2.Model.Grid.Receptor.OnPositionChangedHandler(this.receptor_PositionChanged);
                GridReceptorControl gridReceptorControl = this.findReceptorControl(receptor);
                if (gridReceptorControl != null)
                {
                    this.m_receptors.Remove(gridReceptorControl);
                    this.m_receptorGrid[receptor.Position.X, receptor.Position.Y] = null;
                    this.receptorsPanel.Children.Remove(gridReceptorControl);
                    GridSimulationControl.releaseReceptorControl(gridReceptorControl);
                }
            }
        }

        /// <summary>
        /// Linear search, because m_receptors is not indexed by receptor.
        /// </summary>
        private GridReceptorControl findReceptorControl(LE2.Model.Grid.Receptor receptor)
        {
            foreach (GridReceptorControl gridReceptorControl in this.m_receptors)
            {
                if (gridReceptorControl.Receptor == receptor)
                {
                    return gridReceptorControl;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a control only when it was newly acquired. It returns null both when a control
        /// already exists and when acquisition fails.
        /// </summary>
        private GridReceptorControl findReceptorControlOrCreate(LE2.Model.Grid.Receptor receptor)
        {
            if (this.findReceptorControl(receptor) == null)
            {
                return this.acquireReceptorControlFor(receptor);
            }
            return null;
        }

        /// <summary>
        /// Created once per instance with one pixel per square; later calls keep the existing
        /// bitmap.
        /// </summary>
        private void createActivationBitmap()
        {
            if (this.m_activationBitmap == null)
            {
                this.m_activationBitmap = new MyWriteableBitmap(this.m_simulation.Width, this.m_simulation.Height);
            }
        }

        /// <summary>
        /// Sets up mode-specific chrome, allocates the receptor index, sizes the content, puts the
        /// activation image under everything else, and adds the selection range on top. Full size
        /// subscribes to scroll-to-square requests from the view model; the overview sends them
        /// through requestScrollTo.
        /// </summary>
        private void initGrid()
        {
            if (this.m_isOverview)
            {
                this.containerBorder.BorderThickness = new Thickness(2.0);
                this.Cursor = Cursors.ScrollAll;
            }
            else
            {
                this.m_simulationViewModel.ScrollToSquareRequest += new GridSimulationViewModel.ScrollToSquareRequestHanlder(this.m_simulationViewModel_ScrollToSquareRequest);
                this.SelectionRangeControl.TransparentBackground = false;
            }
            this.createActivationBitmap();
            this.m_simulationViewModel.VisibleWorkZoneChange += this.m_simulationViewModel_VisibleWorkZoneChange;
            this.panel.PreviewMouseLeftButtonDown += this.GridSimulationControl_PreviewMouseLeftButtonDown;
            this.panel.MouseLeftButtonDown += this.Panel_MouseLeftButtonDown;
            this.panel.PreviewMouseLeftButtonUp += this.SimulationGrid_PreviewMouseLeftButtonUp;
            this.MouseDoubleClick += this.GridSimulationControl_MouseDoubleClick;
            this.m_receptorGrid = new GridReceptorControl[this.m_simulation.Width, this.m_simulation.Height];
            this.updateSize();
            if (this.m_isOverview)
            {
                // If the content exceeds the control by more than 5 pixels in either direction,
                // the panel is placed in a low-quality-scaling Viewbox that shrinks it to fit.
                // Otherwise the border holds the panel directly. Either way the panel leaves
                // gridView.
                if (this.ContentWidth + 5.0 > base.Width || this.ContentHeight + 5.0 > base.Height)
                {
                    Viewbox viewbox = new Viewbox();
                    viewbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    viewbox.VerticalAlignment = VerticalAlignment.Top;
                    RenderOptions.SetBitmapScalingMode(viewbox, BitmapScalingMode.LowQuality);
                    this.containerBorder.Child = viewbox;
                    this.gridView.Content = null;
                    viewbox.Child = this.panel;
                }
                else
                {
                    this.gridView.Content = null;
                    this.containerBorder.Child = this.panel;
                }
                this.gridView.Visibility = Visibility.Collapsed;
                this.leftRowSelectorScrollBox.Visibility = Visibility.Collapsed;
                this.rightRowSelectorScrollBox.Visibility = Visibility.Collapsed;
                this.bottomColumnSelectorScrollBox.Visibility = Visibility.Collapsed;
                this.topColumnSelectorScrollBox.Visibility = Visibility.Collapsed;
                // The overview has no notes, so the note overlay is taken out of its panel.
                this.panel.Children.Remove(this.noteOverlay);
            }
            this.m_activationImage = new Image();
            this.m_activationImage.Source = this.m_activationBitmap.Bitmap;
            // Nearest-neighbor scaling keeps each one-pixel square a solid block when stretched
            // over the panel.
            RenderOptions.SetBitmapScalingMode(this.m_activationImage, BitmapScalingMode.NearestNeighbor);
            this.panel.Children.Insert(0, this.m_activationImage);
            Canvas.SetLeft(this.m_activationImage, 0.0);
            Canvas.SetTop(this.m_activationImage, 0.0);
            this.updateActivationImageSize();
            this.createBackgroundBrush();
            // In full size the selection range is the rubber band. In the overview it is the
            // viewport indicator, placed by VisibleWorkZoneChange. Z-index 10 keeps it above the
            // items.
            this.panel.Children.Add(this.SelectionRangeControl);
            Panel.SetZIndex(this.SelectionRangeControl, 10);
            if (this.m_isOverview)
            {
                // The overview immediately draws the view model's current work zone instead of
                // waiting for the next change.
                Rect visibleWorkZone = this.m_simulationViewModel.getVisibleWorkZone();
                this.m_simulationViewModel_VisibleWorkZoneChange(visibleWorkZone.X, visibleWorkZone.Y, visibleWorkZone.Width, visibleWorkZone.Height);
                return;
            }
            // Requests the full content height as the vertical offset, which brings the bottom of
            // the content, where model row 0 lies, into view.
            this.gridView.scrollTo(0.0, (double)this.m_simulation.Height * this.m_squareWidth, false, true);
        }

        /// <summary>
        /// The overview fits the larger dimension to 3 pixels per square, growing up to 8 pixels
        /// per square if the control has room. A 50×100 simulation in a 400-pixel-high control gets
        /// 300, then min(395, 800) = 395 pixels of height and 197.5 of width. Full size uses the
        /// base square width times the zoom, truncated to whole pixels, so a product of 22.5 gives
        /// 22-pixel squares.
        /// </summary>
        private void updateSize()
        {
            if (this.m_isOverview)
            {
                if (this.m_simulation.Height > this.m_simulation.Width)
                {
                    double contentHeight = (double)(3 * this.m_simulation.Height);
                    if (contentHeight + 5.0 < base.Height)
                    {
                        contentHeight = Math.Min(base.Height - 5.0, (double)(8 * this.m_simulation.Height));
                    }
                    this.ContentWidth = contentHeight / (double)this.m_simulation.Height * (double)this.m_simulation.Width;
                }
                else
                {
                    this.ContentWidth = (double)(3 * this.m_simulation.Width);
                    if (this.ContentWidth + 5.0 < base.Width)
                    {
                        this.ContentWidth = Math.Min(base.Width - 5.0, (double)(8 * this.m_simulation.Width));
                    }
                }
            }
            else
            {
                this.ContentWidth = (double)((int)(LE.View.ViewConstants.GRID_SQUARE_WIDTH * this.m_zoomFactor)) * (double)this.m_simulation.Width;
            }
            // Squares stay square: height follows from the width per square. The note overlay is
            // scaled by the ratio of the actual square width to the base square width.
            double squareWidth = this.ContentWidth / (double)this.m_simulation.Width;
            this.ContentHeight = squareWidth * (double)this.m_simulation.Height;
            double scale = squareWidth / LE.View.ViewConstants.GRID_SQUARE_WIDTH;
            this.noteOverlay.setScale(scale);
            this.m_squareWidth = squareWidth;
            if (this.m_isOverview)
            {
                // The more the content exceeds the control, the thicker the viewport border
                // becomes, so it is still at least about 2 pixels on screen after the Viewbox
                // shrinks it.
                double overviewScale = Math.Max(this.ContentWidth / base.Width, this.ContentHeight / base.Height);
                this.SelectionRangeControl.BorderThickness = Math.Max(2.0, overviewScale * 2.0);
            }
        }

        /// <summary>
        /// The overview shows its viewport rectangle only for the current simulation. Full size
        /// just marks the work zone as stale, so the next refresh reports its scroll position
        /// again.
        /// </summary>
        private void m_simulationViewModel_IsCurrentSimulationChange(bool isCurrent)
        {
            if (this.m_isOverview)
            {
                if (isCurrent)
                {
                    this.SelectionRangeControl.Visibility = Visibility.Visible;
                    return;
                }
                this.SelectionRangeControl.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                this.m_isVisibleWorkZoneDirty = true;
            }
        }

        /// <summary>
        /// Does nothing, and leaves the dirty flag set, until the control and viewport have
        /// non-zero size. Otherwise it reports scroll offset and viewport size as fractions of the
        /// panel size.
        /// </summary>
        private void refreshVisibleWorkZone()
        {
            if (this.RenderSize.Width == 0.0 || this.gridView.ViewportWidth == 0.0 || this.gridView.ViewportHeight == 0.0)
            {
                return;
            }
            this.m_isVisibleWorkZoneDirty = false;
            this.m_simulationViewModel.setVisibleWorkZone(this.gridView.Horizontal / this.panel.Width, this.gridView.Vertical / this.panel.Height, this.gridView.ViewportWidth / this.panel.Width, this.gridView.ViewportHeight / this.panel.Height);
        }

        /// <summary>
        /// The overview maps the fractions onto its panel to place the viewport rectangle. Full
        /// size converts them to squares with a one-square margin before and two after, clamps
        /// them, flips the rows, then clears the bitmap and refreshes.
        /// </summary>
        private void m_simulationViewModel_VisibleWorkZoneChange(double px1, double py1, double pwidth, double pheight)
        {
            this.m_isVisibleWorkZoneDirty = false;
            if (this.m_isOverview)
            {
                Canvas.SetLeft(this.SelectionRangeControl, this.panel.Width * px1);
                Canvas.SetTop(this.SelectionRangeControl, this.panel.Height * py1);
                this.SelectionRangeControl.Width = this.panel.Width * pwidth;
                this.SelectionRangeControl.Height = this.panel.Height * pheight;
                return;
            }
            this.m_needToUpdateVisibleReceptors = true;
            // With px1 = 0.25, pwidth = 0.5, panel width 800 and square width 20, the first column
            // is 10 - 1 = 9 and the last is 9 + 20 + 2 = 31. With py1 = 0, pheight = 0.5 and panel
            // height 400, the rows are -1 and 11 before flipping.
            this.m_firstVisibleX = (int)(px1 * this.panel.Width / this.m_squareWidth) - 1;
            this.m_firstVisibleY = (int)(py1 * this.panel.Height / this.m_squareWidth) - 1;
            this.m_lastVisibleX = (int)((double)this.m_firstVisibleX + this.panel.Width * pwidth / this.m_squareWidth + 2.0);
            this.m_lastVisibleY = (int)((double)this.m_firstVisibleY + this.panel.Height * pheight / this.m_squareWidth + 2.0);
            if (this.m_firstVisibleX < 0)
            {
                this.m_firstVisibleX = 0;
            }
            if (this.m_lastVisibleX >= this.m_simulation.Width)
            {
                this.m_lastVisibleX = this.m_simulation.Width - 1;
            }
            // Flips to model rows, clamping each end. With Height 20, the first row becomes 20 + 1
            // + 1 = 22 and is clamped to 19; the last becomes 20 - 11 - 1 = 8. So rows 8 through
            // 19 are visible.
            this.m_firstVisibleY = this.m_simulation.Height - this.m_firstVisibleY + 1;
            this.m_lastVisibleY = this.m_simulation.Height - this.m_lastVisibleY - 1;
            if (this.m_lastVisibleY < 0)
            {
                this.m_lastVisibleY = 0;
            }
            if (this.m_firstVisibleY >= this.m_simulation.Height)
            {
                this.m_firstVisibleY = this.m_simulation.Height - 1;
            }
            // Clearing first means squares outside the new range no longer show values from the
            // old range.
            this.clearActivationOverviewBitmap();
            this.refreshValues();
        }

        /// <summary>
        /// Scroll events bubbling up from a NoteControl are ignored, and so are events before the
        /// panel has a width. Otherwise it reports the new work zone to the view model and scrolls
        /// all four selector strips in step with the grid.
        /// </summary>
        private void GridView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.Source is LE2.View.Grid.NoteOverlay.NoteControl)
            {
                return;
            }
            if (this.panel.ActualWidth == 0.0)
            {
                return;
            }
            double horizontalOffset = e.HorizontalOffset;
            double verticalOffset = e.VerticalOffset;
            this.m_simulationViewModel.setVisibleWorkZone(horizontalOffset / this.panel.Width, verticalOffset / this.panel.Height, this.gridView.RenderSize.Width / this.panel.Width, this.gridView.RenderSize.Height / this.panel.Height);
            this.leftRowSelectorScrollBox.ScrollToVerticalOffset(verticalOffset);
            this.bottomColumnSelectorScrollBox.ScrollToHorizontalOffset(horizontalOffset);
            this.rightRowSelectorScrollBox.ScrollToVerticalOffset(verticalOffset);
            this.topColumnSelectorScrollBox.ScrollToHorizontalOffset(horizontalOffset);
        }

        /// <summary>
        /// Builds the shared tile if needed and assigns the mode's brush to the panel. In full size
        /// the brush also goes to the four selector strips.
        /// </summary>
        private void createBackgroundBrush()
        {
            this.createReusableBackgroundBrush();
            System.Windows.Media.Brush brush = null;
            if (this.m_isOverview)
            {
                brush = GridSimulationControl.m_overviewBgBrush;
            }
            else
            {
                brush = this.m_fullSizeBgBrush;
            }
            this.panel.Background = brush;
            if (!this.m_isOverview)
            {
                System.Windows.Media.Brush background = brush;
                // When the row count is even, the bottom strip gets a frozen copy shifted one
                // square left. On the two-square tile this shift swaps the checker phase of that
                // strip.
                if (this.m_simulation.Height % 2 == 0)
                {
                    background = brush.Clone();
                    background.Transform = new TranslateTransform(-this.m_squareWidth, 0.0);
                    background.Freeze();
                }
                this.bottomColumnSelectorGrid.Background = background;
                this.topColumnSelectorGrid.Background = (this.rightRowSelectorGrid.Background = (this.leftRowSelectorGrid.Background = brush));
            }
        }

        /// <summary>
        /// The overview brush is static and built once for all instances; the full-size brush
        /// belongs to each instance and is rebuilt after a zoom. The tile is 2×2 squares and
        /// repeats at its pixel size without stretching. In overview mode the tile is built but
        /// discarded in favor of a solid dark brush.
        /// </summary>
        private void createReusableBackgroundBrush()
        {
            if ((this.m_isOverview && GridSimulationControl.m_overviewBgBrush == null) || (!this.m_isOverview && this.m_fullSizeBgBrush == null))
            {
                BitmapSource bitmapSource = LE.View.ViewConstants.createBitmap(this.m_squareWidth * 2.0, this.m_squareWidth * 2.0, delegate (DrawingContext drawingContext)
               {
                   this.drawBackground(drawingContext);
               });
                bitmapSource.Freeze();
                ImageBrush imageBrush = new ImageBrush(bitmapSource);
                imageBrush.Stretch = Stretch.None;
                imageBrush.TileMode = TileMode.Tile;
                imageBrush.Viewport = new Rect(0.0, 0.0, bitmapSource.Width, bitmapSource.Height);
                imageBrush.ViewportUnits = BrushMappingMode.Absolute;
                RenderOptions.SetBitmapScalingMode(imageBrush, BitmapScalingMode.LowQuality);
                RenderOptions.SetCachingHint(imageBrush, CachingHint.Cache);
                imageBrush.Freeze();
                if (this.m_isOverview)
                {
                    SolidColorBrush solidColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(byte.MaxValue, 50, 50, 50));
                    solidColorBrush.Freeze();
                    GridSimulationControl.m_overviewBgBrush = solidColorBrush;
                    return;
                }
                this.m_fullSizeBgBrush = imageBrush;
            }
        }

        /// <summary>
        /// Draws a 2×2 checker at 60% opacity. colorIndex rises once per column and once per cell,
        /// so the cells go (0,0) second brush, (0,1) first, (1,0) first, (1,1) second. The overview
        /// draws nothing here.
        /// </summary>
        private void drawBackground(DrawingContext drawingContext)
        {
            drawingContext.PushOpacity(0.6);
            System.Windows.Media.Brush[] brushes = new System.Windows.Media.Brush[]
            {
                new SolidColorBrush(System.Windows.Media.Color.FromArgb(byte.MaxValue, 70, 70, 70)),
                new SolidColorBrush(System.Windows.Media.Color.FromArgb(byte.MaxValue, 20, 20, 20))
            };
            brushes[0].Freeze();
            brushes[1].Freeze();
            if (!this.m_isOverview)
            {
                int colorIndex = 0;
                for (int i = 0; i < 2; i++)
                {
                    colorIndex++;
                    for (int j = 0; j < 2; j++)
                    {
                        Rect rect = new Rect((double)i * this.m_squareWidth, (double)j * this.m_squareWidth, this.m_squareWidth, this.m_squareWidth);
                        drawingContext.DrawRectangle(brushes[colorIndex % 2], null, rect);
                        colorIndex++;
                    }
                }
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// Replaces the panel background with a frozen image of every receptor at the content's
        /// pixel size. This replaces the solid overview brush until the next redraw.
        /// </summary>
        private void updateReceptorOverviewImage()
        {
            ImageBrush imageBrush = new ImageBrush(this.drawReceptorOverviewImage((int)this.ContentWidth, (int)this.ContentHeight));
            imageBrush.Freeze();
            this.panel.Background = imageBrush;
        }

        private BitmapSource drawReceptorOverviewImage(int width, int height)
        {
            BitmapSource bitmapSource = LE.View.ViewConstants.createBitmap((double)width, (double)height, delegate (DrawingContext drawingContext)
            {
                drawingContext.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(byte.MaxValue, 50, 50, 50)), null, new Rect(0.0, 0.0, (double)width, (double)height));
                this.drawReceptorOverview(drawingContext);
            });
            bitmapSource.Freeze();
            return bitmapSource;
        }

        /// <summary>
        /// Fills one square per receptor with its attribute color at half opacity, flipping rows so
        /// model row 0 is at the bottom.
        /// </summary>
        private void drawReceptorOverview(DrawingContext drawingContext)
        {
            drawingContext.PushOpacity(0.5);
            foreach (LE2.Model.Grid.Receptor receptor in this.m_simulation.ReceptorsCopy)
            {
                Rect rect = new Rect((double)receptor.Position.X * this.m_squareWidth, (double)(this.m_simulation.Height - receptor.Position.Y - 1) * this.m_squareWidth, this.m_squareWidth, this.m_squareWidth);
                drawingContext.DrawRectangle(new SolidColorBrush(receptor.Attribute.Color), null, rect);
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// Places an element's top-left corner at a model square, flipping the row.
        /// </summary>
        public void setSquarePositionFromModelPosition(System.Windows.UIElement element, int x, int y)
        {
            this.setSquarePosition(element, x, this.m_simulation.Height - y - 1);
        }

        /// <summary>
        /// An enlarged overview emitter is centered on its square by shifting it up and left by
        /// half its extra size. For example, a 7-pixel emitter on 3-pixel squares shifts by 2.
        /// </summary>
        public void setEmitterPositionFromModelPosition(System.Windows.FrameworkElement element, int x, int y)
        {
            if (this.m_isOverview && element.Width > this.m_squareWidth)
            {
                double offset = (element.Width - this.m_squareWidth) / 2.0;
                Canvas.SetLeft(element, (double)x * this.m_squareWidth - offset);
                Canvas.SetTop(element, (double)(this.m_simulation.Height - y - 1) * this.m_squareWidth - offset);
                return;
            }
            this.setSquarePositionFromModelPosition(element, x, y);
        }

        private void setSquarePosition(System.Windows.UIElement element, int x, int y)
        {
            Canvas.SetLeft(element, (double)x * this.m_squareWidth);
            Canvas.SetTop(element, (double)y * this.m_squareWidth);
        }

        /// <summary>
        /// Does nothing if the range is already showing. Otherwise it anchors the range at the last
        /// left mouse-down point, from which moveSelectionRange stretches it.
        /// </summary>
        public void showSelectionRange()
        {
            if (this.SelectionRangeControl.Visibility == Visibility.Visible)
            {
                return;
            }
            Canvas.SetLeft(this.SelectionRangeControl, this.m_lastMouseDownPos.X);
            Canvas.SetTop(this.SelectionRangeControl, this.m_lastMouseDownPos.Y);
            this.m_selectioRangeStartPos = new System.Windows.Point(this.m_lastMouseDownPos.X, this.m_lastMouseDownPos.Y);
            this.SelectionRangeControl.show();
        }

        public void hideSelectionRange()
        {
            this.SelectionRangeControl.hide();
        }

        private void GridSimulationControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.hidePositionToolTip();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            this.Focus();
            base.OnMouseDown(e);
        }

        private void scrollRightBtn_Click(object sender, RoutedEventArgs e)
        {
            this.gridView.scrollRight(Keyboard.IsKeyDown(Key.End));
        }

        private void scrollLeftBtn_Click(object sender, RoutedEventArgs e)
        {
            this.gridView.scrollLeft(Keyboard.IsKeyDown(Key.End));
        }

        private void scrollUpBtn_Click(object sender, RoutedEventArgs e)
        {
            this.gridView.scrollUp(Keyboard.IsKeyDown(Key.End));
        }

        private void scrollDownBtn_Click(object sender, RoutedEventArgs e)
        {
            this.gridView.scrollDown(Keyboard.IsKeyDown(Key.End));
        }

        /// <summary>
        /// Scroll buttons follow gridView's scroll limits. Each selector strip is shown only when
        /// the grid cannot scroll further toward its side, and never in the overview.
        /// </summary>
        private void gridView_UpdateCanScrolls()
        {
            this.updateCanScrollVisibility(this.scrollDownBtn, this.gridView.CanScrollDown);
            this.updateCanScrollVisibility(this.scrollUpBtn, this.gridView.CanScrollUp);
            this.updateCanScrollVisibility(this.scrollRightBtn, this.gridView.CanScrollRight);
            this.updateCanScrollVisibility(this.scrollLeftBtn, this.gridView.CanScrollLeft);
            this.leftRowSelectorScrollBox.Visibility = ((this.gridView.CanScrollLeft || this.m_isOverview) ? Visibility.Collapsed : Visibility.Visible);
            this.rightRowSelectorScrollBox.Visibility = ((this.gridView.CanScrollRight || this.m_isOverview) ? Visibility.Collapsed : Visibility.Visible);
            this.bottomColumnSelectorScrollBox.Visibility = ((this.gridView.CanScrollDown || this.m_isOverview) ? Visibility.Collapsed : Visibility.Visible);
            this.topColumnSelectorScrollBox.Visibility = ((this.gridView.CanScrollUp || this.m_isOverview) ? Visibility.Collapsed : Visibility.Visible);
            UpdateCanScrollsHandler updateCanScrolls = this.UpdateCanScrolls;
            if (updateCanScrolls == null)
            {
                return;
            }
            updateCanScrolls(this);
        }

        /// <summary>
        /// Collapses whenever asked to hide, but sets Visible only when the element is not already
        /// visible.
        /// </summary>
        private void updateCanScrollVisibility(System.Windows.UIElement element, bool visible)
        {
            if (visible)
            {
                if (element.Visibility != Visibility.Visible)
                {
                    element.Visibility = Visibility.Visible;
                    return;
                }
            }
            else
            {
                element.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Works only while the range is visible. It spans from the anchor to the pointer in either
        /// direction. An anchor at (100, 50) with the pointer at (60, 80) gives left 60, top 50,
        /// width 40 and height 30.
        /// </summary>
        private void moveSelectionRange(System.Windows.Point position)
        {
            if (this.SelectionRangeControl.Visibility != Visibility.Visible)
            {
                return;
            }
            Rect rect = default(Rect);
            rect.X = Math.Min(position.X, this.m_selectioRangeStartPos.X);
            rect.Y = Math.Min(position.Y, this.m_selectioRangeStartPos.Y);
            rect.Width = Math.Abs(position.X - this.m_selectioRangeStartPos.X);
            rect.Height = Math.Abs(this.m_selectioRangeStartPos.Y - position.Y);
            Canvas.SetLeft(this.SelectionRangeControl, rect.Left);
            Canvas.SetTop(this.SelectionRangeControl, rect.Top);
            this.SelectionRangeControl.Width = rect.Width;
            this.SelectionRangeControl.Height = rect.Height;
        }

        /// <summary>
        /// In receptors mode, double-clicking a receptor whose fixture is linked to a grid
        /// simulation switches the visible simulation to that one and ends the event. Otherwise,
        /// when the square holds an item of the other mode, it asks for a mode change. If the mode
        /// really changed, the click is forwarded to the controller as a mouse-down on that square.
        /// </summary>
        private void GridSimulationControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            LE2.Model.Grid.Receptor receptorAtPoint = this.m_simulation.getReceptorAtPoint(x, y);
            if (this.EditMode == GridSimulationControl.EEditMode.receptors && receptorAtPoint != null && receptorAtPoint.Attribute.Fixture.AssociatedActivableItem != null)
            {
                LE2.Model.Grid.GridSimulation model = (receptorAtPoint.Attribute.Fixture.AssociatedActivableItem as LE2.Model.Grid.GridSimulation);
                if (model != null)
                {
                    this.m_simulationViewModel.Console.OverallControl.VisibleSimulation = model;
                    e.Handled = true;
                }
            }
            GridSimulationControl.EEditMode newEditMode;
            if (!e.Handled && this.doWeSwitchEditModeWhenDoubleClickingAtThisPoint(x, y, out newEditMode))
            {
                GridSimulationControl.RequestChangeEditModeHandler requestChangeEditModeHandler = this.RequestChangeEditMode;
                if (requestChangeEditModeHandler != null)
                {
                    requestChangeEditModeHandler(newEditMode);
                }
                if (this.EditMode == newEditMode)
                {
                    this.m_controller.onMouseDown(x, y);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Emitters mode switches to receptors only over a receptor, and receptors mode switches to
        /// emitters only over an emitter. Grid mode never switches and reports its own mode.
        /// </summary>
        private bool doWeSwitchEditModeWhenDoubleClickingAtThisPoint(int x, int y, out GridSimulationControl.EEditMode newEditMode)
        {
            if (this.EditMode == GridSimulationControl.EEditMode.emitters)
            {
                newEditMode = GridSimulationControl.EEditMode.receptors;
                return this.m_simulation.getReceptorAtPoint(x, y) != null;
            }
            if (this.EditMode == GridSimulationControl.EEditMode.receptors)
            {
                newEditMode = GridSimulationControl.EEditMode.emitters;
                return this.m_simulation.getEmitterAtPoint(x, y) != null;
            }
            newEditMode = this.EditMode;
            return false;
        }

        /// <summary>
        /// In the overview, pressing the left button anywhere asks the view model to scroll to that
        /// square.
        /// </summary>
        private void GridSimulationControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.m_isOverview)
            {
                this.requestScrollTo(e.GetPosition(this.panel));
            }
        }

        /// <summary>
        /// Starts a selection only when no right-drag is running. It records the press point for
        /// showSelectionRange, tells the controller which square was pressed, and captures the
        /// mouse so the drag keeps reporting beyond the panel.
        /// </summary>
        private void Panel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.m_isOverview)
            {
                return;
            }
            if (!this.m_isScrolling)
            {
                this.m_isSelecting = true;
                this.m_lastMouseDownPos = e.GetPosition(this.panel);
                int x;
                int y;
                this.convertMousePointToGridPoint(this.m_lastMouseDownPos, out x, out y);
                this.Controller.onMouseDown(x, y);
                this.panel.CaptureMouse();
            }
            this.updatePositionTooltip(e);
        }

        /// <summary>
        /// Ends a selection and notifies the controller. Capture is kept if a right-drag is still
        /// scrolling, since that drag shares the same capture.
        /// </summary>
        private void SimulationGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.m_isOverview)
            {
                return;
            }
            if (this.m_isSelecting)
            {
                this.m_isSelecting = false;
                this.Controller.onMouseUp();
                if (!this.m_isScrolling)
                {
                    this.panel.ReleaseMouseCapture();
                }
            }
            this.updatePositionTooltip(e);
        }

        /// <summary>
        /// Converts a panel point to a model square and hands it to the view model's
        /// scrollToSquare. Full-size instances listen for the view model's ScrollToSquareRequest.
        /// </summary>
        private void requestScrollTo(System.Windows.Point p)
        {
            int x;
            int y;
            this.convertMousePointToGridPoint(p, out x, out y);
            this.m_simulationViewModel.scrollToSquare(x, y);
        }

        /// <summary>
        /// The overview jumps to the clicked square. Full size starts drag-scrolling from the
        /// current pointer position and offsets, and captures the mouse unless a left-button
        /// selection already holds it.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);
            if (this.m_isOverview)
            {
                this.requestScrollTo(e.GetPosition(this.panel));
                return;
            }
            this.m_startScrollPosition = e.GetPosition(this.gridView);
            this.m_isScrolling = true;
            this.updateCursor();
            this.m_startScrollHorizontalOffset = this.gridView.HorizontalOffset;
            this.m_startScrollVerticalOffset = this.gridView.VerticalOffset;
            if (!this.m_isSelecting)
            {
                this.panel.CaptureMouse();
            }
        }

        /// <summary>
        /// The overview keeps scrolling to the square under the pointer while either button is
        /// held. Full size pans during a right-drag, or auto-scrolls near the edges with the left
        /// button, then extends any selection and updates the tooltip.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.m_isOverview)
            {
                if ((e.LeftButton & MouseButtonState.Pressed) > MouseButtonState.Released || (e.RightButton & MouseButtonState.Pressed) > MouseButtonState.Released)
                {
                    this.requestScrollTo(e.GetPosition(this.panel));
                }
            }
            else
            {
                if (this.m_isScrolling)
                {
                    this.handleScrollMouseMove(e);
                }
                else if ((e.LeftButton & MouseButtonState.Pressed) > MouseButtonState.Released)
                {
                    this.autoScroll(e);
                }
                if (this.m_isSelecting)
                {
                    this.handleScrollSelection(e);
                }
                this.updatePositionTooltip(e);
            }
            base.OnMouseMove(e);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            // Same auto-scroll condition as the bubbling move handler, applied while the event
            // tunnels down.
            if (!this.m_isOverview && !this.m_isScrolling && (e.LeftButton & MouseButtonState.Pressed) > MouseButtonState.Released)
            {
                this.autoScroll(e);
            }
            base.OnPreviewMouseMove(e);
        }

        /// <summary>
        /// Scrolls only while the pointer is outside the control's bounds, by a twentieth of a
        /// square on each axis that is crossed per move event. Beyond the right and bottom edges it
        /// moves forward; beyond the left and top edges it moves back.
        /// </summary>
        private void autoScroll(MouseEventArgs e)
        {
            System.Windows.Point position = e.GetPosition(this);
            this.getGridPointFromPanelMousePosition(e);
            double dx = 0.0;
            double dy = 0.0;
            if (position.X > this.RenderSize.Width)
            {
                dx = 1.0;
            }
            else if (position.X < 0.0)
            {
                dx = -1.0;
            }
            if (position.Y > this.RenderSize.Height)
            {
                dy = 1.0;
            }
            else if (position.Y < 0.0)
            {
                dy = -1.0;
            }
            if (dx != 0.0 || dy != 0.0)
            {
                this.gridView.scrollTo(this.gridView.Horizontal + dx * this.m_squareWidth / 20.0, this.gridView.Vertical + dy * this.m_squareWidth / 20.0, true, false);
            }
        }

        /// <summary>
        /// Shows the model square under the pointer as "(x, y)". It appears over a selector strip,
        /// in fill mode, or during a left-button drag that is not on a TextBox while no selection
        /// range is visible; otherwise the tooltip is hidden. Any exception here leaves the tooltip
        /// untouched.
        /// </summary>
        private void updatePositionTooltip(MouseEventArgs e)
        {
            if (this.m_isOverview)
            {
                return;
            }
            if (this.m_isMouseOverRowColSelector || this.m_isInFixtureFillMode || (!(e.OriginalSource is System.Windows.Controls.TextBox) && !this.SelectionRangeControl.IsVisible && (e.LeftButton & MouseButtonState.Pressed) > MouseButtonState.Released))
            {
                try
                {
                    System.Windows.Point position = e.GetPosition(this);
                    System.Windows.Point gridPointFromPanelMousePosition = this.getGridPointFromPanelMousePosition(e);
                    if (this.m_positionToolTip == null)
                    {
                        this.m_positionToolTip = new ToolTip();
                        this.m_positionToolTip.HasDropShadow = false;
                        this.m_positionToolTip.Placement = PlacementMode.RelativePoint;
                        this.m_positionToolTip.PlacementTarget = this;
                        this.ToolTip = this.m_positionToolTip;
                    }
                    this.m_positionToolTip.Content = string.Concat(new string[]
                    {
                        "(",
                        gridPointFromPanelMousePosition.X.ToString(),
                        ", ",
                        gridPointFromPanelMousePosition.Y.ToString(),
                        ")"
                    });
                    // Places the tooltip one cursor width right of the pointer and one cursor
                    // height above it, relative to this control.
                    this.m_positionToolTip.HorizontalOffset = position.X + SystemParameters.CursorWidth;
                    this.m_positionToolTip.VerticalOffset = position.Y - SystemParameters.CursorHeight;
                    this.m_positionToolTip.IsOpen = true;
                    return;
                }
                catch (Exception)
                {
                    return;
                }
            }
            this.hidePositionToolTip();
        }

        /// <summary>
        /// Closes the tooltip and drops it, so the next show creates a new one.
        /// </summary>
        private void hidePositionToolTip()
        {
            if (this.m_positionToolTip != null)
            {
                this.m_positionToolTip.IsOpen = false;
                this.m_positionToolTip = null;
                this.ToolTip = null;
            }
        }

        /// <summary>
        /// Ends drag-scrolling in full size, restores the cursor, and releases capture unless a
        /// left-button selection still needs it.
        /// </summary>
        protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonUp(e);
            if (this.m_isOverview)
            {
                return;
            }
            this.m_isScrolling = false;
            this.updateCursor();
            if (!this.m_isSelecting)
            {
                this.panel.ReleaseMouseCapture();
            }
            this.updatePositionTooltip(e);
        }

        /// <summary>
        /// Ends a row or column selection by releasing capture globally, before the base handler
        /// runs.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (this.m_isSelectingRowCol)
            {
                Mouse.Capture(null);
                this.m_isSelectingRowCol = false;
            }
            base.OnPreviewMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Moves content with the pointer: the offset is the starting offset minus the distance
        /// dragged. Dragging 30 pixels right from offset 200 gives offset 170.
        /// </summary>
        private void handleScrollMouseMove(MouseEventArgs e)
        {
            System.Windows.Point position = e.GetPosition(this.gridView);
            double dx = position.X - this.m_startScrollPosition.X;
            double dy = position.Y - this.m_startScrollPosition.Y;
            double x = this.m_startScrollHorizontalOffset - dx;
            double y = this.m_startScrollVerticalOffset - dy;
            this.gridView.scrollTo(x, y, false, true);
        }

        /// <summary>
        /// Bounds the pointer to the panel's rendered size before converting, so positions past any
        /// edge map to the nearest edge square.
        /// </summary>
        private System.Windows.Point getGridPointFromPanelMousePosition(MouseEventArgs e)
        {
            int x;
            int y;
            System.Windows.Point mousePoint = e.GetPosition(this.panel);
            mousePoint.X = LE.Model.Constants.restrainValue(mousePoint.X, 0.0, this.panel.RenderSize.Width);
            mousePoint.Y = LE.Model.Constants.restrainValue(mousePoint.Y, 0.0, this.panel.RenderSize.Height);
            this.convertMousePointToGridPoint(mousePoint, out x, out y);
            return new System.Windows.Point((double)x, (double)y);
        }

        /// <summary>
        /// Stretches the rubber band to the pointer and reports the bounded square under it to the
        /// controller.
        /// </summary>
        private void handleScrollSelection(MouseEventArgs e)
        {
            System.Windows.Point position = e.GetPosition(this.panel);
            this.moveSelectionRange(position);
            System.Windows.Point gridPointFromPanelMousePosition = this.getGridPointFromPanelMousePosition(e);
            this.Controller.onMouseMove((int)gridPointFromPanelMousePosition.X, (int)gridPointFromPanelMousePosition.Y);
        }

        /// <summary>
        /// Truncates pixels to square indexes, bounds them to the grid, and flips the row. With
        /// square width 20 and Height 10, the point (45, 30) gives x = 2 and screen row 1, which is
        /// model row 8.
        /// </summary>
        private void convertMousePointToGridPoint(System.Windows.Point mousePoint, out int x, out int y)
        {
            x = (int)(mousePoint.X / this.m_squareWidth);
            y = (int)(mousePoint.Y / this.m_squareWidth);
            x = (int)LE.Model.Constants.restrainValue((double)x, 0.0, (double)(this.m_simulation.Width - 1));
            y = (int)LE.Model.Constants.restrainValue((double)y, 0.0, (double)(this.m_simulation.Height - 1));
            y = this.m_simulation.Height - y - 1;
        }

        /// <summary>
        /// Created on first access. initGrid adds it to the panel, and both modes then position it
        /// through this property.
        /// </summary>
        private GridSimulationSelectionRangeControl SelectionRangeControl
        {
            get
            {
                if (this.m_selectionRangeControl == null)
                {
                    this.m_selectionRangeControl = new GridSimulationSelectionRangeControl();
                }
                return this.m_selectionRangeControl;
            }
        }

        /// <summary>
        /// Reuses a pooled control when one is available, otherwise creates a new one.
        /// </summary>
        private static GridReceptorControl newReceptorControl()
        {
            if (GridSimulationControl.m_receptorControls.Count > 0)
            {
                return GridSimulationControl.m_receptorControls.Pop();
            }
            return new GridReceptorControl();
        }

        /// <summary>
        /// Clears the owner and receptor before pooling, so a pooled control holds no reference to
        /// any grid or model.
        /// </summary>
        private static void releaseReceptorControl(GridReceptorControl control)
        {
            control.GridSimulationControl = null;
            control.Receptor = null;
            GridSimulationControl.m_receptorControls.Push(control);
        }
    }
}
