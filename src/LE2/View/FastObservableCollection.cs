using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace LE2.View
{
    /// <summary>
    /// An ObservableCollection that adds, removes or replaces many items at once: a batch larger than
    /// BatchChangeTreshold raises a single Reset notification instead of one notification per item.
    /// </summary>
    public class FastObservableCollection<T> : ObservableCollection<T>
    {
        public FastObservableCollection()
        {
        }

        public FastObservableCollection(IEnumerable<T> items)
            : base(items)
        {
        }

        /// <summary>Above this number of items, a batch change raises one Reset instead of one notification per item.</summary>
        public int BatchChangeTreshold { get; set; } = 10;

        /// <summary>Adds the items; count is their number when known (-1: unknown, the items are counted first).</summary>
        public void AddItems(IEnumerable<T> items, int count = -1)
        {
            // A count of -1 means the sequence is copied once, so it is counted and then
            // enumerated from the copy.
            if (count < 0)
            {
                List<T> list = items.ToList();
                items = list;
                count = list.Count;
            }

            // Small batches go through Add, so listeners get one notification per item with its
            // index.
            if (count <= BatchChangeTreshold)
            {
                foreach (T item in items)
                    Add(item);
                return;
            }

            // Items.Add bypasses per-item notifications. CheckReentrancy throws when this is
            // called from inside a CollectionChanged handler.
            CheckReentrancy();
            foreach (T item in items)
                Items.Add(item);
            raiseReset();
        }

        /// <summary>Removes the items (the items are enumerated once); count is their number.</summary>
        public void RemoveItems(IEnumerable<T> items, int count)
        {
            if (count <= BatchChangeTreshold)
            {
                foreach (T item in items)
                    Remove(item);
                return;
            }

            CheckReentrancy();
            // Above the threshold, every occurrence of each item is removed. Below it, Remove
            // takes only the first occurrence.
            HashSet<T> toRemove = new HashSet<T>(items);
            bool removed = false;
            // Walks backwards so that RemoveAt does not shift the indices still to visit.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (toRemove.Contains(Items[i]))
                {
                    Items.RemoveAt(i);
                    removed = true;
                }
            }
            // No Reset is raised when nothing matched.
            if (removed)
                raiseReset();
        }

        /// <summary>Replaces the whole content by the items, with a single Reset notification.</summary>
        public void ReplaceItems(IEnumerable<T> items)
        {
            CheckReentrancy();
            // Copied before clearing, so the items may come from this collection itself.
            List<T> list = items.ToList();
            Items.Clear();
            foreach (T item in list)
                Items.Add(item);
            raiseReset();
        }

        private void raiseReset()
        {
            // Count and Item[] are the property names that ObservableCollection itself raises on
            // change.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
