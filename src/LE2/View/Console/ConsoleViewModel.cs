/*
 * Keeps a WPF-side view of an IConsole: a list of AttributeViewModel wrappers for the console's
 * unused attributes, plus the GridManagerViewModel and fixture registrar view model built from the
 * same console, and a ShowSliderAttributes flag. Console events about unused attributes can arrive
 * on any thread. They are queued onto this object's Dispatcher, where the collection is edited and
 * AfterUnusedAttributesChange is raised after each add, remove or full reload. It also copies the
 * console's grid group tree into a GridTreeImport by recursing from the root group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using LE.Model;
using LE.Model.Fixtures;
using LE.View;

using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.View.Console
{
    public class ConsoleViewModel : DependencyObject
    {
        /// <summary>
        /// Registered with ObservableCollection as its type, while the UnusedAttributes accessor
        /// reads it back with an as-cast to FastObservableCollection, so a value of any other
        /// collection type reads back as null.
        /// </summary>
        public static readonly DependencyProperty UnusedAttributesProperty = DependencyProperty.Register(
            "UnusedAttributes", typeof(ObservableCollection<Fixtures.AttributeViewModel>), typeof(ConsoleViewModel));

        public delegate void AfterUnusedAttributesChangeHandler();


        /// <summary>
        /// Backing value for ShowSliderAttributes; the setter writes it only on the dispatcher
        /// thread.
        /// </summary>
        private bool m_showSliderAttributes;

        private readonly Fixtures.FixtureRegistrarViewModel m_fixtureRegistrarViewModel;
        private readonly GridManagerViewModel m_gridManager;
        private readonly IConsole m_console;


        private readonly Grid.OverallControl m_overallControl;


        public ConsoleViewModel(IConsole console, Grid.OverallControl overallControl)
        {
            m_console = console;
            // Stored before GridManagerViewModel is built below, because that view model reaches
            // MainView through this object's OverallControl.
            m_overallControl = overallControl;

            // Subscribed before the collection exists. The handlers only queue work on the
            // Dispatcher, so when this constructor runs on that thread, any queued edit runs after
            // UnusedAttributes is set below.
            console.OnUnusedAttributesAdded += grid_OnUnusedAttributesAdded;
            console.OnUnusedAttributesRemoved += grid_OnUnusedAttributesRemoved;

            m_fixtureRegistrarViewModel = new Fixtures.FixtureRegistrarViewModel(console.Registrar);
            // Passes this object so the grid manager view model and the grid view models it
            // creates can reach back to the console view model.
            m_gridManager = new GridManagerViewModel(console.GridManager, this);

            UnusedAttributes = new FastObservableCollection<Fixtures.AttributeViewModel>();
            // Fills the new collection from the console's current unused attributes and raises
            // AfterUnusedAttributesChange once.
            populateUnusedAttributes();
        }

        public GridManagerViewModel GridManager
        {
            get { return m_gridManager; }
        }

        public IConsole Model
        {
            get { return m_console; }
        }

        public Fixtures.FixtureRegistrarViewModel Registrar
        {
            get { return m_fixtureRegistrarViewModel; }
        }

        public Grid.OverallControl OverallControl
        {
            get { return m_overallControl; }
        }

        /// <summary>
        /// Builds a new import tree and fills it from the console's root group, so the result holds
        /// copies of names and ids rather than the live GridGroup objects.
        /// </summary>
        public Model.Grid.GridTreeImport loadGridTreeImportForCurrentProject()
        {
            Model.Grid.GridTreeImport import = new Model.Grid.GridTreeImport();
            import.root = new Model.Grid.GridTreeImport.Group();

            fillGridTreeImportForGroup(m_console.GridManager.RootGroup, import.root);
            return import;
        }

        /// <summary>
        /// Fills depth-first: this group's name, then one import Grid per grid, then one child per
        /// subgroup. Each child is completely filled by recursion before it is added to
        /// importGroup.groups.
        /// </summary>
        private void fillGridTreeImportForGroup(Model.Grid.GridGroup group, Model.Grid.GridTreeImport.Group importGroup)
        {
            importGroup.name = group.Name;

            foreach (Model.Grid.GridSimulation grid in group.Grids)
            {
                // A grid without a master gets Guid.Empty as masterId, which is how the import
                // marks an unlinked grid.
                importGroup.grids.Add(
                    new Model.Grid.GridTreeImport.Grid
                    {
                        id = grid.Id,
                        masterId = grid.Master?.Id ?? Guid.Empty,
                        name = grid.Name
                    });
            }

            foreach (Model.Grid.GridGroup subgroup in group.Groups)
            {
                Model.Grid.GridTreeImport.Group child = new Model.Grid.GridTreeImport.Group();
                fillGridTreeImportForGroup(subgroup, child);
                importGroup.groups.Add(child);
            }
        }

        #region Show Slider Attributes

        public event EventHandler<bool> ShowSliderAttributesChanged;

        public bool ShowSliderAttributes
        {
            get
            {
                return m_showSliderAttributes;
            }

            set
            {
                // The setter may be called from any thread. Off the dispatcher it queues itself
                // with the same value and returns at once, so the field and the event change later
                // on the UI thread.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new MethodInvoker(() =>
                                                             {
                                                                 ShowSliderAttributes = value;
                                                             }));

                    return;
                }

                // Setting the current value again changes nothing and raises no event.
                if (m_showSliderAttributes == value)
                    return;

                m_showSliderAttributes = value;

                if (ShowSliderAttributesChanged != null)
                    ShowSliderAttributesChanged(this, m_showSliderAttributes);
            }
        }

        public event AfterUnusedAttributesChangeHandler AfterUnusedAttributesChange;

        public FastObservableCollection<Fixtures.AttributeViewModel> UnusedAttributes
        {
            get
            {
                return GetValue(UnusedAttributesProperty) as FastObservableCollection<Fixtures.AttributeViewModel>;
            }

            set
            {
                SetValue(UnusedAttributesProperty, value);
            }
        }

        /// <summary>
        /// Console callbacks may come from a worker thread. Both handlers queue their edit with
        /// BeginInvoke so that UnusedAttributes is only touched on the dispatcher thread.
        /// </summary>
        private void grid_OnUnusedAttributesAdded(List<Attribute> attributes)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() => { addUnusedAttributes(attributes); }));
        }

        private void grid_OnUnusedAttributesRemoved(List<Attribute> attributes)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() => { removeUnusedAttributes(attributes); }));
        }

        private void onAfterUnusedAttributesChange()
        {
            if (AfterUnusedAttributesChange != null)
                AfterUnusedAttributesChange();
        }

        /// <summary>
        /// Wraps each model attribute in a new view model; because the Select is lazy, the list's
        /// Count is passed alongside it.
        /// </summary>
        private void addUnusedAttributes(List<Attribute> attributes)
        {
            UnusedAttributes.AddItems(attributes.Select(a => new Fixtures.AttributeViewModel(a)), attributes.Count);
            onAfterUnusedAttributesChange();
        }

        private void removeUnusedAttributes(List<Attribute> attributes)
        {
            // A large removal rebuilds the collection: kept items are gathered in one pass and
            // swapped in with ReplaceItems, instead of scanning the collection once per removed
            // attribute.
            if (attributes.Count > UnusedAttributes.BatchChangeTreshold)
            {
                List<Fixtures.AttributeViewModel> attributesToKeep = new List<Fixtures.AttributeViewModel>(UnusedAttributes.Count);

                // This path matches attributes by Key, while the smaller path below matches by
                // reference. ToDictionary throws ArgumentException if two incoming attributes
                // share a Key.
                Dictionary<string, Attribute> attributesToRemove = attributes.ToDictionary(a => a.Key);
                foreach (var unusedAttribute in UnusedAttributes)
                {
                    if (!attributesToRemove.ContainsKey(unusedAttribute.Model.Key))
                    {
                        attributesToKeep.Add(unusedAttribute);
                    }
                }

                UnusedAttributes.ReplaceItems(attributesToKeep);
            }
            else
            {
                // Each attribute is found by a linear scan by reference. Attributes with no view
                // model give null and are dropped, so RemoveItems can receive fewer items than the
                // count passed with them.
                var viewModels = attributes.Select(a => findAttributeViewModel(a)).Where(a => a != null);
                UnusedAttributes.RemoveItems(viewModels, attributes.Count);
            }

            onAfterUnusedAttributesChange();
        }

        /// <summary>
        /// Returns the first view model whose Model is this exact instance, or null when none is.
        /// </summary>
        private Fixtures.AttributeViewModel findAttributeViewModel(Attribute attribute)
        {
            foreach (var a in UnusedAttributes)
            {
                if (a.Model == attribute)
                {
                    return a;
                }
            }
            return null;
        }

        private void populateUnusedAttributes()
        {
            // Clearing first lets a repeated call rebuild from the console's current list without
            // duplicating entries.
            UnusedAttributes.Clear();
            UnusedAttributes.AddItems(m_console.UnusedAttributes.Select(a => new Fixtures.AttributeViewModel(a)));
            onAfterUnusedAttributesChange();
        }

        #endregion Show Slider Attributes
    }
}
