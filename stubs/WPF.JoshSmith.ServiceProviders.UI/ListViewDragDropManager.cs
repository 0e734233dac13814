// Stand-in for Josh Smith's ListViewDragDropManager (WPF.JoshSmith.ServiceProviders.UI, CodeProject source, no package):
// reorders the items of a ListBox or ListView by dragging one with the mouse. On drop, ProcessDrop is raised with the
// old and new index (the handler moves the item); without a handler, the item is moved in the ItemsSource
// (ObservableCollection<T>) or in Items. The drag adorner is not drawn (ShowDragAdorner/DragAdornerOpacity are kept).
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WPF.JoshSmith.ServiceProviders.UI
{
    public class ProcessDropEventArgs<ItemType> : EventArgs where ItemType : class
    {
        public ProcessDropEventArgs(ObservableCollection<ItemType> itemsSource, ItemType dataItem, int oldIndex, int newIndex,
            DragDropEffects allowedEffects)
        {
            ItemsSource = itemsSource;
            DataItem = dataItem;
            OldIndex = oldIndex;
            NewIndex = newIndex;
            AllowedEffects = allowedEffects;
        }

        public ObservableCollection<ItemType> ItemsSource { get; private set; }
        public ItemType DataItem { get; private set; }
        public int OldIndex { get; private set; }
        public int NewIndex { get; private set; }
        public DragDropEffects AllowedEffects { get; private set; }
        public DragDropEffects Effects { get; set; } = DragDropEffects.None;
    }

    public class ListViewDragDropManager<ItemType> where ItemType : class
    {
        private readonly ListBox m_list;
        private Point m_start;
        private int m_dragIndex = -1;

        /// <summary>
        /// This stub takes any ListBox, while the library's manager is built around a ListView.
        /// </summary>
        public ListViewDragDropManager(ListBox list)
        {
            m_list = list;
            m_list.AllowDrop = true;
            m_list.PreviewMouseLeftButtonDown += list_PreviewMouseLeftButtonDown;
            m_list.PreviewMouseMove += list_PreviewMouseMove;
            m_list.DragOver += list_DragOver;
            m_list.Drop += list_Drop;
        }

        public bool ShowDragAdorner { get; set; } = true;
        public double DragAdornerOpacity { get; set; } = 0.7;
        public bool IgnoreButtons { get; set; } = true;
        public bool IgnoreFocusableElements { get; set; } = true;

        public event EventHandler<ProcessDropEventArgs<ItemType>> ProcessDrop;

        private int indexUnder(DependencyObject element)
        {
            DependencyObject container = m_list.ContainerFromElement(element);
            return container == null ? -1 : m_list.ItemContainerGenerator.IndexFromContainer(container);
        }

        private bool isIgnored(DependencyObject element)
        {
            for (DependencyObject d = element; d != null && d != m_list; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (IgnoreButtons && d is ButtonBase) return true;
                if (IgnoreFocusableElements && d is UIElement && ((UIElement)d).Focusable && !(d is ListBoxItem)) return true;
            }
            return false;
        }

        private void list_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            m_dragIndex = source == null || isIgnored(source) ? -1 : indexUnder(source);
            m_start = e.GetPosition(m_list);
        }

        private void list_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_dragIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;

            Vector moved = e.GetPosition(m_list) - m_start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            ItemType item = m_list.Items[m_dragIndex] as ItemType;
            int index = m_dragIndex;
            m_dragIndex = -1;
            if (item == null) return;

            DataObject data = new DataObject(typeof(ItemType), item);
            data.SetData("ListViewDragDropManager.OldIndex", index);
            System.Windows.DragDrop.DoDragDrop(m_list, data, DragDropEffects.Move);
        }

        private void list_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(ItemType)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void list_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ItemType))) return;
            e.Handled = true;

            ItemType item = (ItemType)e.Data.GetData(typeof(ItemType));
            int oldIndex = (int)e.Data.GetData("ListViewDragDropManager.OldIndex");
            int newIndex = indexUnder(e.OriginalSource as DependencyObject);
            if (newIndex < 0) newIndex = m_list.Items.Count - 1;
            if (newIndex == oldIndex) return;

            ObservableCollection<ItemType> source = m_list.ItemsSource as ObservableCollection<ItemType>;
            if (ProcessDrop != null)
            {
                ProcessDrop(this, new ProcessDropEventArgs<ItemType>(source, item, oldIndex, newIndex, DragDropEffects.Move));
            }
            else if (source != null)
            {
                source.Move(oldIndex, newIndex);
            }
            else if (m_list.ItemsSource == null)
            {
                m_list.Items.RemoveAt(oldIndex);
                m_list.Items.Insert(newIndex, item);
            }
        }
    }
}
