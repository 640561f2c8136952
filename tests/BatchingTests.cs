namespace quaritor.Neptune.Pipeline.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class MixedContext : IContext
    {
        public PropData PropData { get; set; } = new PropData();
        public int[] Numbers { get; set; }
        public List<string> Names { get; set; }
        public Dictionary<string, int> Scores { get; set; }
        [BatchIgnore] public string Note { get; set; }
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
            };

            List<MixedContext> batches = BatchFactory.CreateBatches<MixedContext>(context, 2);

            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, batches.Select(b => b.Numbers));
            Assert.Equal(new[] { "a,b", "c", "" }, batches.Select(b => string.Join(",", b.Names)));
            Assert.Equal(new[] { "k0,k1", "k2,k3", "" }, batches.Select(b => string.Join(",", b.Scores.Keys)));
            Assert.All(batches, b => Assert.Null(b.Note));

            MixedContext merged = (MixedContext)BatchFactory.Merge(context, batches.Cast<IContext>().ToList());

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, merged.Numbers);
            Assert.Equal(new[] { "a", "b", "c" }, merged.Names);
            Assert.Equal(new[] { "k0", "k1", "k2", "k3" }, merged.Scores.Keys);
            Assert.Equal("kept", merged.Note);
        }

        [Fact]
        public void NoItemsGiveNoBatches()
        {
            Assert.Null(BatchFactory.CreateBatches<MixedContext>(new MixedContext { Names = new List<string>() }, 2));
        }

        [Fact]
        public void ChunksAList()
        {
            Assert.Equal(new[] { new List<int> { 1, 2 }, new List<int> { 3, 4 }, new List<int> { 5 } }, BatchUtils.CreateBatches(new List<int> { 1, 2, 3, 4, 5 }, 2));
            Assert.Empty(BatchUtils.CreateBatches(new List<int>(), 2));
        }
    }
}
