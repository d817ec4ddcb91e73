using System;
using System.Collections.Specialized;
using System.Linq;

namespace MediaController.ViewModels
{
    /// <summary>
    /// A renderer's playlist. Item Numbers ("1", "2", ...) always follow the items' positions.
    /// </summary>
    public class PlayListViewModel : SortableObservableCollection<PlayListItemViewModel>
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Puts the items in random order; the item at index, when there is one, keeps its place.
        /// </summary>
        public void Shuffle(int index)
        {
            PlayListItemViewModel kept = index >= 0 && index < Count ? this[index] : null;
            var order = this.Where(item => item != kept).OrderBy(item => random.Next()).ToList();
            if (kept != null)
            {
                order.Insert(index, kept);
            }
            for (int i = 0; i < order.Count; i++)
            {
                Move(IndexOf(order[i]), i);
            }
        }

        /// <summary>
        /// Restores the order in which the items were added.
        /// </summary>
        public void UnShuffle()
        {
            Sort(item => item.ListIndex);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].Number = (i + 1).ToString();
            }
            base.OnCollectionChanged(e);
        }
    }
}
