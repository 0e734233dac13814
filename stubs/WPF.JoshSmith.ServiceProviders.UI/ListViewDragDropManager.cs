// Stand-in for Josh Smith's ListViewDragDropManager (WPF.JoshSmith.ServiceProviders.UI, CodeProject source, no package):
// drags an item of a ListBox/ListView to another position. With a ProcessDrop handler the handler moves the data;
// without one the manager moves the item in Items (or in an IList ItemsSource).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPF.JoshSmith.ServiceProviders.UI
{
    public class ProcessDropEventArgs<ItemType> : EventArgs where ItemType : class
    {
        public ProcessDropEventArgs(IList itemsSource, ItemType dataItem, int oldIndex, int newIndex, DragDropEffects allowedEffects)
        {
            ItemsSource = itemsSource;
            DataItem = dataItem;
            OldIndex = oldIndex;
            NewIndex = newIndex;
            AllowedEffects = allowedEffects;
        }

        public IList ItemsSource { get; private set; }
        public ItemType DataItem { get; private set; }
        public int OldIndex { get; private set; }
        public int NewIndex { get; private set; }
        public DragDropEffects AllowedEffects { get; private set; }
        public DragDropEffects Effects { get; set; }
    }

    public class ListViewDragDropManager<ItemType> where ItemType : class
    {
        private readonly ListBox m_listBox;
        private Point? m_dragStart;
        private int m_dragIndex = -1;

        public event EventHandler<ProcessDropEventArgs<ItemType>> ProcessDrop;

        public ListViewDragDropManager(ListBox listBox)
        {
            m_listBox = listBox;
            m_listBox.AllowDrop = true;
            m_listBox.PreviewMouseLeftButtonDown += onPreviewMouseLeftButtonDown;
            m_listBox.PreviewMouseMove += onPreviewMouseMove;
            m_listBox.DragOver += onDragOver;
            m_listBox.Drop += onDrop;
        }

        public bool ShowDragAdorner { get; set; }

        public double DragAdornerOpacity { get; set; }

        private static DependencyObject parentOf(DependencyObject o)
        {
            return o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
        }

        private int indexUnder(Point position)
        {
            DependencyObject hit = m_listBox.InputHitTest(position) as DependencyObject;
            while (hit != null && !(hit is ListBoxItem))
            {
                hit = parentOf(hit);
            }
            return hit == null ? -1 : m_listBox.ItemContainerGenerator.IndexFromContainer(hit);
        }

        private void onPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // controls inside an item (buttons, text boxes) keep their clicks
            for (DependencyObject o = e.OriginalSource as DependencyObject; o != null && !(o is ListBoxItem); o = parentOf(o))
            {
                if (o is System.Windows.Controls.Primitives.ButtonBase || o is System.Windows.Controls.Primitives.TextBoxBase)
                {
                    m_dragStart = null;
                    return;
                }
            }
            m_dragStart = e.GetPosition(m_listBox);
            m_dragIndex = indexUnder(m_dragStart.Value);
        }

        private void onPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !m_dragStart.HasValue || m_dragIndex < 0)
            {
                return;
            }
            Vector moved = e.GetPosition(m_listBox) - m_dragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            object item = m_listBox.Items[m_dragIndex];
            m_dragStart = null;
            DragDrop.DoDragDrop(m_listBox, new DataObject(typeof(ItemType), item), DragDropEffects.Move);
        }

        private void onDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(ItemType)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void onDrop(object sender, DragEventArgs e)
        {
            ItemType item = e.Data.GetData(typeof(ItemType)) as ItemType;
            int oldIndex = item == null ? -1 : m_listBox.Items.IndexOf(item);
            int newIndex = indexUnder(e.GetPosition(m_listBox));
            if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
            {
                return;
            }
            IList list = m_listBox.ItemsSource as IList ?? m_listBox.Items;
            if (ProcessDrop != null)
            {
                ProcessDrop(this, new ProcessDropEventArgs<ItemType>(list, item, oldIndex, newIndex, DragDropEffects.Move));
            }
            else
            {
                list.RemoveAt(oldIndex);
                list.Insert(newIndex, item);
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }
}
