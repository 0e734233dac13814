// Stand-in for GongSolutions.Wpf.DragDrop (drag and drop between items of WPF item controls), which is not served:
// the attached properties DragDrop.IsDragSource / IsDropTarget / DropHandler and the drop-target interface, with a
// small working implementation: an item dragged from a source is offered to the IDropTarget of the control it is
// dropped on, with the data item under the mouse as TargetItem.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        /// <summary>
        /// Only stored here. The stub never reads it and draws nothing over the target, whereas the
        /// library highlights the target when a handler sets Highlight.
        /// </summary>
        DropTargetAdorner DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>How the drop target is shown while dragging over it.</summary>
    public enum DropTargetAdorner { None, Highlight }

    public static class DropTargetAdorners
    {
        public const DropTargetAdorner Highlight = DropTargetAdorner.Highlight;
    }

    public static class DragDrop
    {
        private const string FORMAT = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, onIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, onIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement e) { return (bool)e.GetValue(IsDragSourceProperty); }
        public static void SetIsDragSource(UIElement e, bool value) { e.SetValue(IsDragSourceProperty, value); }
        public static bool GetIsDropTarget(UIElement e) { return (bool)e.GetValue(IsDropTargetProperty); }
        public static void SetIsDropTarget(UIElement e, bool value) { e.SetValue(IsDropTargetProperty, value); }
        public static IDropTarget GetDropHandler(UIElement e) { return (IDropTarget)e.GetValue(DropHandlerProperty); }
        public static void SetDropHandler(UIElement e, IDropTarget value) { e.SetValue(DropHandlerProperty, value); }

        private class DropInfo : IDropInfo
        {
            public object Data { get; set; }
            public object TargetItem { get; set; }
            public DropTargetAdorner DropTargetAdorner { get; set; }
            public DragDropEffects Effects { get; set; }
        }

        private static Point s_start;
        private static object s_dragged;

        private static void onIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += source_MouseDown;
                element.PreviewMouseMove += source_MouseMove;
            }
            else
            {
                element.PreviewMouseLeftButtonDown -= source_MouseDown;
                element.PreviewMouseMove -= source_MouseMove;
            }
        }

        private static void onIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.DragOver += target_DragOver;
                element.Drop += target_Drop;
            }
            else
            {
                element.DragOver -= target_DragOver;
                element.Drop -= target_Drop;
            }
        }

        /// <summary>The data item of the item container (tree or list item) under the given element, or null.</summary>
        private static object itemAt(DependencyObject element)
        {
            // Only TreeViewItem and ListBoxItem containers are recognized. Items of any other item
            // control therefore give null, so they can't be dragged and are never a TargetItem,
            // whereas the library works from the containers of any ItemsControl.
            while (element != null && !(element is TreeViewItem) && !(element is ListBoxItem))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return (element as FrameworkElement)?.DataContext;
        }

        private static void source_MouseDown(object sender, MouseButtonEventArgs e)
        {
            s_start = e.GetPosition((IInputElement)sender);
            s_dragged = itemAt(e.OriginalSource as DependencyObject);
        }

        private static void source_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || s_dragged == null) return;
            Vector moved = e.GetPosition((IInputElement)sender) - s_start;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            object data = s_dragged;
            s_dragged = null;
            // The drag always allows Move only, whereas the library lets a drag handler choose the
            // effects that are offered.
            System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(FORMAT, data), DragDropEffects.Move);
        }

        private static DropInfo dropInfo(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(FORMAT)) return null;
            return new DropInfo { Data = e.Data.GetData(FORMAT), TargetItem = itemAt(e.OriginalSource as DependencyObject), Effects = DragDropEffects.None };
        }

        private static void target_DragOver(object sender, DragEventArgs e)
        {
            DropInfo info = dropInfo(sender, e);
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (info != null && handler != null) handler.DragOver(info);
            e.Effects = info != null ? info.Effects : DragDropEffects.None;
            e.Handled = true;
        }

        private static void target_Drop(object sender, DragEventArgs e)
        {
            DropInfo info = dropInfo(sender, e);
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (info == null || handler == null) return;
            handler.DragOver(info);
            if (info.Effects != DragDropEffects.None) handler.Drop(info);
            e.Handled = true;
        }
    }
}
