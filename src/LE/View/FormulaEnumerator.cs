/*
 * Collects every formula the console exposes into view models of a caller-chosen type, and moves
 * the UI to the place where a chosen formula is edited. enumerateAllFormulas walks grids, their
 * emitters, grid groups, board users and the two master sliders. It tags each view model with the
 * Grid, Group or Emitter it came from. selectFormula later reads those tags to choose which panel
 * to show and what to select, so a view model must keep the context the enumerator gave it.
 * FormulaViewModel follows its formula's events and reports Name and Content changes for data
 * binding.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using LE.Model;
using LE2.View.Grid;

namespace LE.View
{
    class FormulaEnumerator
    {
        /// <summary>
        /// Lazy iterator: nothing runs until the caller enumerates. The order is, for each grid,
        /// its emitters' formulas, then its activation formula, then its time multiplier. Then come
        /// groups from GroupsRecursive, then board users, then the master intensity slider and then
        /// the master speed slider. When the factory returns null, that formula is skipped, so the
        /// factory can both build and filter.
        /// </summary>
        public static IEnumerable<T> enumerateAllFormulas<T>(
                OverallControl overallControl, Func<BaseFormula, T> factory) where T:FormulaViewModel
        {
            foreach( GridSimulationViewModel grid in overallControl.ConsoleViewModel.GridManager.Grids )
            {
                // Emitter formulas get both Grid and Emitter, because Name reads Grid.TotalName
                // whenever Emitter is set.
                foreach( LE2.Model.Grid.Emitter emitter in grid.Model.Emitters )
                    foreach( BaseFormula formula in emitter.Formulas )
                    {
                        T viewModel = factory.Invoke( formula );
                        if( viewModel != null )
                        {
                            viewModel.Grid = grid;
                            viewModel.Emitter = emitter;
                            yield return viewModel;
                        }
                    }

                // Grid-level formulas get only Grid, with no Emitter, which sends selectFormula to
                // the grid list instead of the emitter panel.
                T gridFormulaViewModel = factory.Invoke( grid.Model.ActivationFormula );
                if( gridFormulaViewModel != null )
                {
                    gridFormulaViewModel.Grid = grid;
                    yield return gridFormulaViewModel;
                }
                gridFormulaViewModel = factory.Invoke( grid.Model.TimeMultiplierFormula );
                if( gridFormulaViewModel != null )
                {
                    gridFormulaViewModel.Grid = grid;
                    yield return gridFormulaViewModel;
                }
            }

            // Group formulas get only Group, so selectFormula takes its group branch for them.
            foreach( LE2.Model.Grid.GridGroup group in overallControl.ConsoleViewModel.GridManager.RootGroup.GroupsRecursive )
            {
                T viewModel = factory.Invoke( group.ActivationFormula );
                if( viewModel != null )
                {
                    viewModel.Group = group;
                    yield return viewModel;
                }

                viewModel = factory.Invoke( group.TimeMultiplierFormula );
                if( viewModel != null )
                {
                    viewModel.Group = group;
                    yield return viewModel;
                }
            }

            // Board users and the master sliders get no Grid, Group or Emitter. selectFormula
            // tells them apart by comparing the Formula reference against the two master slider
            // formulas.
            foreach( BaseFormula formula in overallControl.Console.BoardManager.Users )
            {
                T viewModel = factory.Invoke( formula );
                if( viewModel != null )
                    yield return viewModel;
            }

            {
                T viewModel = factory.Invoke( overallControl.masterIntensitySliderControl.Formula );
                if( viewModel != null )
                    yield return viewModel;
            }

            {
                T viewModel = factory.Invoke( overallControl.masterSpeedSliderControl.Formula );
                if( viewModel != null )
                    yield return viewModel;
            }
        }

        /// <summary>
        /// Binding wrapper around one BaseFormula. Its Grid, Group and Emitter context is set
        /// afterwards by enumerateAllFormulas, not by the constructor.
        /// </summary>
        public class FormulaViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Subscribes at once to the formula's events, which holds a reference to this view
            /// model until unload is called.
            /// </summary>
            public FormulaViewModel( BaseFormula formula )
            {
                Formula = formula;
                registerEvents();
            }

            /// <summary>
            /// Removes the handler from all three events that registerEvents attached, so the
            /// formula no longer keeps this view model alive or raises its PropertyChanged.
            /// </summary>
            public void unload()
            {
                Formula.FormulaError -= Formula_FormulaChange;
                Formula.FormulaChange -= Formula_FormulaChange;
                Formula.LogicalNameChanged -= Formula_FormulaChange;
            }

            /// <summary>
            /// A missing Group or Grid becomes an empty string. For example, a grid-only formula
            /// "speed" in grid "A" gives " A speed", with a leading space, so grid formulas sort
            /// together ahead of named groups.
            /// </summary>
            public virtual string SortName
            {
                get
                {
                    return Group?.Name + " " + Grid?.TotalName + " " + Formula.LogicalName;
                }
            }

            /// <summary>
            /// Checks Emitter first, then Group, then Grid, and uses the first one that is set.
            /// Emitter formulas print the grid name, so Grid must be set alongside Emitter.
            /// </summary>
            public virtual string Name
            {
                get
                {
                    if( Emitter != null )
                        return Formula.LogicalName.ToUpper() + " of source in grid " + Grid.TotalName;
                    if( Group != null )
                        return Formula.LogicalName.ToUpper() + " of group " + Group.Name;
                    if( Grid != null )
                        return Formula.LogicalName.ToUpper() + " of grid " + Grid.TotalName;
                    return Formula.LogicalName.ToUpper() ?? "";
                }
            }

            /// <summary>
            /// Shows the formula text squeezed to one line by the shared model helper.
            /// </summary>
            public virtual string Content
            {
                get
                {
                    return LE.Model.Constants.formatFormulaForSingleLineDisplay( Formula.Formula );
                }
            }

            public GridSimulationViewModel Grid { get; set; }

            public LE2.Model.Grid.GridGroup Group { get; set; }

            public LE2.Model.Grid.Emitter Emitter { get; set; }

            public BaseFormula Formula { get; }

            private void registerEvents()
            {
                Formula.LogicalNameChanged += Formula_FormulaChange;
                Formula.FormulaError += Formula_FormulaChange;
                Formula.FormulaChange += Formula_FormulaChange;
            }

            /// <summary>
            /// Name, error and text changes are all handled here in the same way. Only Name and
            /// Content are raised, so SortName bindings are not refreshed.
            /// </summary>
            private void Formula_FormulaChange(IFormula formula)
            {
                PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( "Name" ) );
                PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( "Content" ) );
            }
        }

        /// <summary>
        /// Sends the UI to the editor for the view model's formula, using the context tags set by
        /// enumerateAllFormulas. The order of checks is Grid, then Group, then the master sliders,
        /// and any other formula is treated as a board user.
        /// </summary>
        public static void selectFormula( OverallControl overallControl, FormulaViewModel viewModel )
        {
            var gridViewMode = viewModel.Grid;
            if( gridViewMode != null )
            {
                overallControl.VisibleSimulation = gridViewMode.Model;

                // Goes on only if VisibleSimulation reads back as this grid's model after the
                // assignment. Otherwise nothing else is selected.
                if( overallControl.VisibleSimulation == gridViewMode.Model )
                {
                    if( viewModel.Emitter != null )
                    {
                        overallControl.GridOverviewFormVisible = false;
                        // Replaces the whole emitter selection with this one emitter before
                        // scrolling to it and picking its slider.
                        overallControl.SelectedEmitters = new LE2.Model.Grid.Emitter[] { viewModel.Emitter }.ToList();
                        overallControl.scrollToEmitter( viewModel.Emitter );
                        overallControl.emitterConfig.selectSliderByFormula( viewModel.Formula );
                    }
                    else
                    {
                        overallControl.GridOverviewFormVisible = true;
                        // Grid-level formula: a selection context naming the grid and formula is
                        // restored into the grid list, which is made visible first.
                        LE2.View.Grid.GridListControl.SelectionContext ctx = new LE2.View.Grid.GridListControl.SelectionContext( overallControl.GridList );
                        ctx.m_selectedGrid = viewModel.Grid.Model;
                        ctx.m_formula = viewModel.Formula;
                        overallControl.GridList.restoreFromContext( ctx );
                    }
                }
            }
            else if( viewModel.Group != null )
            {
                overallControl.GridOverviewFormVisible = true;
                LE2.View.Grid.GridListControl.SelectionContext ctx = new LE2.View.Grid.GridListControl.SelectionContext( overallControl.GridList );
                ctx.m_selectedGroup = viewModel.Group;
                ctx.m_formula = viewModel.Formula;
                overallControl.GridList.restoreFromContext( ctx );
            }
            else
            {
                // Master sliders are matched by reference to the control's current Formula object.
                if( viewModel.Formula == overallControl.masterIntensitySliderControl.Formula )
                {
                    overallControl.selectSlider( overallControl.masterIntensitySliderControl );
                }
                else if( viewModel.Formula == overallControl.masterSpeedSliderControl.Formula )
                {
                    overallControl.selectSlider( overallControl.masterSpeedSliderControl );
                }
                else // Users
                {
                    // Every other context-free formula is assumed to be a board user slider, so
                    // the board slider panel is shown before the slider is selected.
                    overallControl.BoardSlidersVisible = true;
                    overallControl.boardSlidersControl.selectSliderByFormula( viewModel.Formula );
                }
            }
        }
    }
}
