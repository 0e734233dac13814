using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LE2.View.TreeViewHelper
{
    /// <summary>
    /// A node of a filterable tree shown by a TreeView (ItemsSource = root.Children, items bound to Name, ColorBrush,
    /// IsExpanded, IsSelected and IsVisible). Data holds what the node stands for.
    /// Name is the text the filters are matched against; setNameWithoutFilter changes the text shown but not that one.
    /// </summary>
    public class TreeNodeViewModel<T> : DependencyObject where T : class, new()
    {
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register(
            nameof(Name), typeof(string), typeof(TreeNodeViewModel<T>), new PropertyMetadata("", onNamePropertyChanged));

        public static readonly DependencyProperty ColorBrushProperty = DependencyProperty.Register(
            nameof(ColorBrush), typeof(Brush), typeof(TreeNodeViewModel<T>), new PropertyMetadata(null));

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            nameof(IsExpanded), typeof(bool), typeof(TreeNodeViewModel<T>), new PropertyMetadata(false, onIsExpandedPropertyChanged));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(TreeNodeViewModel<T>), new PropertyMetadata(false));

        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
            nameof(IsVisible), typeof(bool), typeof(TreeNodeViewModel<T>), new PropertyMetadata(true));

        /// <summary>
        /// Follows Name, except for names set by setNameWithoutFilter.
        /// </summary>
        private string m_filterName = "";
        private bool m_isSettingNameWithoutFilter;

        public TreeNodeViewModel(string name, TreeNodeViewModel<T> parent)
        {
            // The new() constraint lets each node create its own Data.
            Data = new T();
            Parent = parent;
            Children = new ObservableCollection<TreeNodeViewModel<T>>();
            Name = name ?? "";
        }

        public T Data { get; private set; }

        public TreeNodeViewModel<T> Parent { get; private set; }

        public ObservableCollection<TreeNodeViewModel<T>> Children { get; private set; }

        /// <summary>The direct children, visible or not (a copy: the caller may add or remove children while going through it).</summary>
        public IEnumerable<TreeNodeViewModel<T>> AllChildren
        {
            get { return Children.ToArray(); }
        }

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public Brush ColorBrush
        {
            get { return (Brush)GetValue(ColorBrushProperty); }
            set { SetValue(ColorBrushProperty, value); }
        }

        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>False when the node is hidden by the last filter.</summary>
        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>Changes the name shown, keeping the name the filters are matched against (e.g. to add a count or an id).</summary>
        public void setNameWithoutFilter(string name)
        {
            // The flag tells onNamePropertyChanged to leave m_filterName alone. It is reset in
            // finally so that a throw does not leave later name changes ignored.
            m_isSettingNameWithoutFilter = true;
            try
            {
                Name = name ?? "";
            }
            finally
            {
                m_isSettingNameWithoutFilter = false;
            }
        }

        /// <summary>
        /// Shows the nodes of this subtree that match every filter (their name contains each, ignoring case), with their
        /// ancestors; hides the others. No filter shows everything. Returns whether this node or a descendant matched.
        /// </summary>
        public bool filter(string[] filters)
        {
            bool anyChildMatches = false;
            // Every child is filtered, with no early exit, so that each node of the subtree gets
            // its IsVisible updated.
            foreach (TreeNodeViewModel<T> child in Children)
            {
                if (child.filter(filters))
                    anyChildMatches = true;
            }

            // A node that matches but has no matching descendants hides its children. With filters
            // {"red", "car"}, "Red car" matches but "red" alone does not.
            bool visible = anyChildMatches || matches(filters);
            IsVisible = visible;
            return visible;
        }

        private bool matches(string[] filters)
        {
            // null means no filter. Empty entries are skipped, so {""} shows every node.
            if (filters == null)
                return true;
            foreach (string f in filters)
            {
                if (string.IsNullOrEmpty(f))
                    continue;
                if (m_filterName.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>Adds a child; with sort, it goes at its place in the order of computeSortingName(), else at the end.</summary>
        public void addChild(TreeNodeViewModel<T> node, bool sort)
        {
            // Only Parent changes here; the node is not removed from any other Children
            // collection.
            node.Parent = this;
            if (!sort)
            {
                Children.Add(node);
                return;
            }

            // after the last child that sorts before or with it
            string key = node.computeSortingName();
            // Upper-bound binary search: a node whose key equals existing keys goes after them, so
            // equal keys keep their insertion order. Children must already be in this order.
            // Adding "b" to A, B, B inserts at index 3.
            int low = 0;
            int high = Children.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (compareSortingNames(Children[mid].computeSortingName(), key) <= 0)
                    low = mid + 1;
                else
                    high = mid;
            }
            Children.Insert(low, node);
        }

        public void addChildren(IEnumerable<TreeNodeViewModel<T>> nodes, bool sort)
        {
            // OrderBy is stable, so nodes with equal keys keep their given order. ToList reads the
            // sequence once, before any child is added.
            IEnumerable<TreeNodeViewModel<T>> toAdd = sort
                ? nodes.OrderBy(n => n.computeSortingName(), Comparer<string>.Create(compareSortingNames))
                : nodes;
            foreach (TreeNodeViewModel<T> node in toAdd.ToList())
                addChild(node, sort);
        }

        /// <summary>Removes a child and deletes it (and its subtree).</summary>
        public void removeChild(TreeNodeViewModel<T> node)
        {
            if (node == null)
                return;
            // Nothing is deleted when the node is not a direct child.
            if (Children.Remove(node))
                node.delete();
        }

        /// <summary>The first node of this subtree (this node first, then depth first) for which the predicate is true, or null.</summary>
        public TreeNodeViewModel<T> firstOrDefault(Func<TreeNodeViewModel<T>, bool> predicate)
        {
            // Hidden nodes are tested too.
            if (predicate(this))
                return this;
            foreach (TreeNodeViewModel<T> child in Children)
            {
                TreeNodeViewModel<T> found = child.firstOrDefault(predicate);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void setIsExpandedRecursive(bool isExpanded)
        {
            IsExpanded = isExpanded;
            foreach (TreeNodeViewModel<T> child in Children)
                child.setIsExpandedRecursive(isExpanded);
        }

        /// <summary>Called when the node leaves the tree: releases what it holds. Deletes the children too.</summary>
        protected virtual void delete()
        {
            // Overrides call this base method so that the children are deleted as well.
            foreach (TreeNodeViewModel<T> child in Children)
                child.delete();
        }

        /// <summary>Called after IsExpanded changed.</summary>
        protected virtual void onExpandedChanged()
        {
        }

        /// <summary>The key children are sorted by (the name by default).</summary>
        protected virtual string computeSortingName()
        {
            return Name;
        }

        private static int compareSortingNames(string a, string b)
        {
            // Culture-aware and case-insensitive: "apple" and "Apple" compare equal.
            return string.Compare(a, b, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        }

        private static void onNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeNodeViewModel<T> node = (TreeNodeViewModel<T>)d;
            // Stays "" when the new value is null, so IndexOf in matches never gets a null.
            if (!node.m_isSettingNameWithoutFilter)
                node.m_filterName = (string)e.NewValue ?? "";
        }

        private static void onIsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TreeNodeViewModel<T>)d).onExpandedChanged();
        }
    }
}
