/*
 * Filterable tree of fixture templates grouped by manufacturer, rebuilt from a FixtureLibrary
 * whenever its ModificationId changes. Each manufacturer is a root node whose children wrap one
 * template each; the filter box drives each root's filter and toggles a no-match message.
 * Selecting a template enables Use, and Edit too when the template allows it. Double-clicking or
 * Use raises AfterSelect, while New and Edit are handed to the FixturePatchOverallControl given
 * through setFixturePatchOverallControl. Library change events are marshalled through the
 * Dispatcher before the tree is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model.Fixtures;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// Payload stored in each tree node; template leaves put their descriptor here.
    /// </summary>
    public class FixtureManufacturerItemData
    {
        private FixtureTemplateDescriptor m_fixture;

        public FixtureTemplateDescriptor Fixture
        {
            get { return m_fixture; }
            set { m_fixture = value; }
        }
    }

    public class FixtureManufacturerItemViewModel : TreeViewHelper.TreeNodeViewModel<FixtureManufacturerItemData>
    {
        /// <summary>
        /// Leaf node labelled with the template's name; the template is kept in Data so
        /// SelectedFixture and the edit action can reach it.
        /// </summary>
        public FixtureManufacturerItemViewModel(FixtureTemplateDescriptor fixture, FixtureManufacturerViewModel parent)
            : base(fixture.Name, parent)
        {
            Data.Fixture = fixture;
        }

        public FixtureTemplateDescriptor Fixture
        {
            get { return Data.Fixture; }
        }
    }

    public class FixtureManufacturerViewModel : TreeViewHelper.TreeNodeViewModel<FixtureManufacturerItemData>
    {
        /// <summary>
        /// Manufacturer nodes are roots, passing null as parent, with one child per template.
        /// </summary>
        public FixtureManufacturerViewModel(string name, IList<FixtureTemplateDescriptor> fixtures) : base(name, null)
        {
            // create children
            var children = new List<TreeViewHelper.TreeNodeViewModel<FixtureManufacturerItemData>>();
            foreach (FixtureTemplateDescriptor fixture in fixtures)
            {
                children.Add(new FixtureManufacturerItemViewModel(fixture, this));
            }

            addChildren(children, true);
        }
    }

    /// <summary>
    /// Interaction logic for FixtureLibraryControl2.xaml
    /// </summary>
    public partial class FixtureLibraryControl2 : UserControl
    {
        /// <summary>
        /// Starts at -1 so the first populate rebuilds unless the library itself reports -1.
        /// </summary>
        private int m_libraryModificationId = -1; // used to check if need to repopulate tree
        private List<FixtureManufacturerViewModel> m_manufacturers = new List<FixtureManufacturerViewModel>();
        /// <summary>
        /// Records a focus request made while the control is hidden, to be honoured once it becomes
        /// visible.
        /// </summary>
        private bool m_setFocus;
        private FixtureLibrary m_library;
        private FixturePatchOverallControl m_patchControl;

        public delegate void AfterSelectDelegate();
        public event AfterSelectDelegate AfterSelect;

        public FixtureLibraryControl2()
        {
            InitializeComponent();

            // filter change
            filterBox.FilterChanged += filterBox_FilterChanged;

            // double  click on item
            treeView.MouseDoubleClick += treeView_MouseDoubleClick;

            treeView.SelectedItemChanged += treeView_SelectedItemChanged;

            newFixtureBtn.Click += newFixtureBtn_Click;
            editFixtureBtn.Click += editFixtureBtn_Click;
            useFixtureBtn.Click += useFixtureBtn_Click;
            editFixtureBtn.IsEnabled = false;
            useFixtureBtn.IsEnabled = false;

            this.IsVisibleChanged += FixtureLibraryControl2_IsVisibleChanged;
        }

        public void setFocus()
        {
            if (this.IsVisible)
            {
                filterBox.setFocus();
            }
            else
            {
                m_setFocus = true;
            }
        }

        private void FixtureLibraryControl2_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible && m_setFocus)
            {
                // Focus is queued on the Dispatcher instead of set immediately, so it runs after
                // the visibility change has been processed.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    filterBox.setFocus();
                }));
            }
            // Cleared on every visibility change, so a pending request is consumed by the first
            // one.
            m_setFocus = false;
        }

        public FixtureTemplateDescriptor SelectedFixture
        {
            get
            {
                // Null when nothing is selected or when a manufacturer node is selected.
                var item = treeView.SelectedValue as FixtureManufacturerItemViewModel;
                if (item != null)
                    return item.Fixture;
                return null;
            }
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            FixtureManufacturerItemViewModel item = treeView.SelectedValue as FixtureManufacturerItemViewModel;
            if (item == null)
            {
                editFixtureBtn.IsEnabled = false;
                useFixtureBtn.IsEnabled = false;
                return;
            }
            useFixtureBtn.IsEnabled = true;
            // Use works for any template, Edit only for those the editor can open.
            editFixtureBtn.IsEnabled = item.Fixture.CanOpenInEditor;
        }

        private void treeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            onItemSelected();
        }

        private void onItemSelected()
        {
            // A double-click on a manufacturer node therefore raises nothing.
            if (SelectedFixture != null && AfterSelect != null) AfterSelect();
        }

        public void setFixturePatchOverallControl(FixturePatchOverallControl control)
        {
            m_patchControl = control;
        }

        public FixtureLibrary Library
        {
            get
            {
                return m_library;
            }
            set
            {
                m_library = value;
                // Setting the library subscribes to its changes and builds the tree at once, so
                // the value must be non-null.
                m_library.FixtureChange += library_FixtureChange;
                populate();
            }
        }

        private void library_FixtureChange(FixtureTemplateDescriptor desc)
        {
            // can modify from server thread, so use invoke
            this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                // populate compares modification ids itself, so events that arrive after the tree
                // already reflects the current id do no work.
                populate();
            }));
        }

        private void populate()
        {
            // bail if we do not need to update
            if (m_libraryModificationId == Library.ModificationId)
            {
                return;
            }

            m_libraryModificationId = Library.ModificationId;

            // A fresh list replaces the old one and is attached as ItemsSource below; filters are
            // then reapplied so the current filter text also covers the rebuilt nodes.
            m_manufacturers = new List<FixtureManufacturerViewModel>();

            // copy of list since library may be accessed by different threads
            List<string> manufacturers = new List<string>(Library.Manufacturers);

            foreach (string manufacturer in manufacturers)
            {
                FixtureManufacturerViewModel node = new FixtureManufacturerViewModel(manufacturer, Library.getManufacturerFixtures(manufacturer));
                m_manufacturers.Add(node);
            }

            // Root nodes are ordered by their Name property, ascending.
            treeView.Items.SortDescriptions.Clear();
            treeView.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            treeView.ItemsSource = m_manufacturers;

            // refilter
            filterBox.applyFilters();
        }

        private void filterBox_FilterChanged(FilterBox filterBox, string[] filters)
        {
            bool hasItems = false;
            // Every manufacturer is filtered even after a match is found; the no-match message
            // shows only when none reports a match, including when the library is empty.
            foreach (FixtureManufacturerViewModel m in m_manufacturers)
            {
                if (m.filter(filters))
                    hasItems = true;
            }
            noFixtureMatch.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
        }

        private void useFixtureBtn_Click(object sender, RoutedEventArgs e)
        {
            onItemSelected();
        }

        private void newFixtureBtn_Click(object sender, RoutedEventArgs e)
        {
            // Requires setFixturePatchOverallControl to have been called first.
            m_patchControl.onCreateFixturePersonality();
        }

        private void editFixtureBtn_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the selection so pressing Edit on a manufacturer node does nothing.
            FixtureManufacturerItemViewModel item = treeView.SelectedValue as FixtureManufacturerItemViewModel;
            if (item == null) return;
            m_patchControl.onEditFixturePersonality(item.Fixture);
        }

    }
}
