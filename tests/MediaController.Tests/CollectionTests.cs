/*
 * Checks two collections at their edges: popping an empty navigation stack leaves index -1 and no
 * current item, and an in-place sort keeps items with equal keys in their earlier order.
 */
using Xunit;

namespace MediaController.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void CustomStack_PopsBackToTheEarlierLevelAndToleratesEmpty()
        {
            var trail = new CustomStack<string>();
            trail.Pop();
            Assert.Equal(-1, trail.Index);
            Assert.Null(trail.CurrentItem);

            trail.Push("server");
            trail.Push("album");
            Assert.Equal("album", trail.CurrentItem);
            // An index above the top gives null instead of throwing.
            Assert.Null(trail[2]);

            trail.Pop();
            Assert.Equal("server", trail.CurrentItem);
            Assert.Equal(new[] { "server" }, trail.List);
        }

        [Fact]
        public void SortableObservableCollection_SortsInPlaceKeepingEqualKeysInOrder()
        {
            var items = new SortableObservableCollection<string> { "b2", "a1", "b1", "a2" };
            items.Sort(s => s[0]);
            // Keys are first letters; b2 stays ahead of b1 only because it came first.
            Assert.Equal(new[] { "a1", "a2", "b2", "b1" }, items);
        }
    }
}
