/*
 * Checks that BatchFactory splits each collection property of a context into slices of a given
 * size, one context per batch, and merges them back in order. It also checks that BatchUtils
 * chunks a plain list. The longest collection sets the batch count, so shorter ones get empty
 * slices. BatchIgnore properties are null in the batches and come back from the original on merge.
 */
namespace quaritor.Neptune.Pipeline.Tests
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Mixes arrays, lists, a dictionary, interface-typed and observable collections, with two
    /// BatchIgnore properties.
    /// </summary>
    public class MixedContext : IContext
    {
        public PropData PropData { get; set; } = new PropData();
        public int[] Numbers { get; set; }
        public List<string> Names { get; set; }
        public Dictionary<string, int> Scores { get; set; }
        [BatchIgnore] public string Note { get; set; }
        public ICollection<int> Ids { get; set; }
        public IList<string> Codes { get; set; }
        public ObservableCollection<string> Labels { get; set; }
        [BatchIgnore] public List<string> Tags { get; set; }
    }

    public class BatchingTests
    {
        [Fact]
        public void SplitsEachCollectionAndMergesThemBack()
        {
            MixedContext context = new MixedContext
            {
                Numbers = new[] { 1, 2, 3, 4, 5 },
                Names = new List<string> { "a", "b", "c" },
                Scores = new Dictionary<string, int> { ["k0"] = 0, ["k1"] = 1, ["k2"] = 2, ["k3"] = 3 },
                Note = "kept",
                Ids = new List<int> { 1, 2, 3, 4, 5, 6, 7 },
                Codes = new List<string> { "x", "y", "z" },
                Labels = new ObservableCollection<string> { "l0", "l1", "l2" },
                Tags = new List<string> { "t" },
            };

            List<MixedContext> batches = BatchFactory.CreateBatches<MixedContext>(context, 2);

            // Ids has seven items, so a size of 2 gives four batches; Numbers has five, so it ends
            // in an empty array.
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 }, new int[0] }, batches.Select(b => b.Numbers));
            Assert.Equal(new[] { "a,b", "c", "", "" }, batches.Select(b => string.Join(",", b.Names)));
            // The dictionary splits by entries in insertion order: k0,k1 first, then k2,k3.
            Assert.Equal(new[] { "k0,k1", "k2,k3", "", "" }, batches.Select(b => string.Join(",", b.Scores.Keys)));
            Assert.Equal(new[] { "1,2", "3,4", "5,6", "7" }, batches.Select(b => string.Join(",", b.Ids)));
            Assert.All(batches, b => Assert.Null(b.Note ?? (object)b.Tags));

            // Merge also takes the original context, and Note and Tags are restored from it.
            MixedContext merged = (MixedContext)BatchFactory.Merge(context, batches.Cast<IContext>().ToList());

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, merged.Numbers);
            Assert.Equal(new[] { "a", "b", "c" }, merged.Names);
            Assert.Equal(new[] { "k0", "k1", "k2", "k3" }, merged.Scores.Keys);
            Assert.Equal("kept", merged.Note);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, merged.Ids);
            Assert.Equal(new[] { "x", "y", "z" }, merged.Codes);
            Assert.Equal(new[] { "l0", "l1", "l2" }, merged.Labels);
            Assert.Equal(new[] { "t" }, merged.Tags);
        }

        [Fact]
        public void NoItemsGiveNoBatches()
        {
            // When no collection has any items, the result is null rather than an empty list.
            Assert.Null(BatchFactory.CreateBatches<MixedContext>(new MixedContext { Names = new List<string>() }, 2));
        }

        [Fact]
        public void ChunksAList()
        {
            Assert.Equal(new[] { new List<int> { 1, 2 }, new List<int> { 3, 4 }, new List<int> { 5 } }, BatchUtils.CreateBatches(new List<int> { 1, 2, 3, 4, 5 }, 2));
            // BatchUtils gives an empty result for an empty list, where BatchFactory gives null.
            Assert.Empty(BatchUtils.CreateBatches(new List<int>(), 2));
        }
    }
}
