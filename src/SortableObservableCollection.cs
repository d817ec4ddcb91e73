/*
 * Adds in-place sorting to an observable collection by computing the sorted order, then moving
 * each element to its target position.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MediaController
{
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public void Sort<TKey>(System.Func<T, TKey> keySelector)
        {
            InternalSort(Items.OrderBy(keySelector));
        }

        public void Sort<TKey>(System.Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            InternalSort(Items.OrderBy(keySelector, comparer));
        }

        private void InternalSort(IEnumerable<T> sortedItems)
        {
            // The order is fixed in a list first because each Move reshuffles Items; for example,
            // [c,a,b] becomes [a,c,b] and then [a,b,c].
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                Move(IndexOf(item), sortedItemsList.IndexOf(item));
            }
        }
    }
}
