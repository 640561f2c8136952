/*
 * Runs whole pipelines through PipelineProcessesAsync with XAttribute as the selecting attribute.
 * The behaviour classes record what they saw, so each test can check the phase order: pre-batch on
 * the whole context, then each batch with its BehaviourDo follow-up, then post-batch on the merged
 * result. The tests also check the messages, and how TerminateOnMessageError and
 * TerminateOnException change a run that reports an error or throws.
 */
namespace quaritor.Neptune.Pipeline.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    public class XAttribute : Attribute { }

    public class NumbersContext : IContext
    {
        public PropData PropData { get; set; } = new PropData();
        public List<int> Numbers { get; set; } = new List<int>();
    }

    public class PreStep : IBehaviour
    {
        /// <summary>
        /// Stays -1 unless Run executed; otherwise it holds the item count Run saw.
        /// </summary>
        public int Seen = -1;
        [X, PreBatchBehaviour]
        public void Run(NumbersContext context, PipeContext pipe) { Seen = context.Numbers.Count; pipe.AddMessage("pre"); }
    }

    public class TimesTen : IBehaviour
    {
        /// <summary>
        /// Gets one entry before each batch is multiplied and one after, so the test can order them
        /// per batch.
        /// </summary>
        public ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        [X]
        public void Run(NumbersContext context, PipeContext pipe)
        {
            Log.Enqueue("x:" + string.Join(",", context.Numbers));
            for (int i = 0; i < context.Numbers.Count; i++) context.Numbers[i] *= 10;
        }
        [BehaviourDo]
        public async Task Done(NumbersContext context, PipeContext pipe)
        {
            // Yielding makes Done finish asynchronously; the assertions after the run expect its
            // entries, so the pipeline must await it.
            await Task.Yield();
            Log.Enqueue("do:" + string.Join(",", context.Numbers));
            // The string is the "tag" the test puts in PropData, so each batch message reads like
            // "tag 10,20".
            pipe.AddMessage(context.PropData.Get<string>() + " " + string.Join(",", context.Numbers));
        }
    }

    public class PostStep : IBehaviour
    {
        public List<int> Seen;
        [X, PostBatchBehaviour]
        public void Run(NumbersContext context, PipeContext pipe) { Seen = context.Numbers.ToList(); pipe.AddMessage("post"); }
    }

    public class FailingPre : IBehaviour
    {
        [X, PreBatchBehaviour]
        public async Task Run(IContext context, PipeContext pipe) { await Task.Yield(); throw new InvalidOperationException("boom"); }
    }

    public class ReportsError : IBehaviour
    {
        [X]
        public void Run(IContext context, PipeContext pipe) => pipe.AddError(7, "bad");
    }

    public class FailsOnFirstItem : IBehaviour
    {
        [X]
        public void Run(NumbersContext context, PipeContext pipe) { if (context.Numbers.Contains(1)) throw new InvalidOperationException("boom"); }
    }

    public class CountsRuns : IBehaviour
    {
        /// <summary>
        /// Holds every context it was given; the count shows how often it ran, and Same checks the
        /// instances.
        /// </summary>
        public List<IContext> Contexts = new List<IContext>();
        [X]
        public void Run(IContext context, PipeContext pipe) => Contexts.Add(context);
    }

    public class PipelineTests
    {
        private static Task<PipelineResponse> Process(NeptunePipeline pipeline, IContext context)
            => PipelineProcessesAsync.ProcessPipelineOperation(typeof(XAttribute), pipeline, context);

        [Fact]
        public async Task RunsPreBatchedAndPostPhasesAndMergesTheBatches()
        {
            PreStep pre = new PreStep();
            TimesTen batched = new TimesTen();
            PostStep post = new PostStep();
            NumbersContext context = new NumbersContext { Numbers = new List<int> { 1, 2, 3, 4, 5 }, PropData = new PropData("tag") };
            // BatchSize 2 splits 1..5 into [1,2], [3,4] and [5].
            NeptunePipeline pipeline = new NeptunePipeline(pre, batched, post) { BatchSize = 2, SequentialBatchSize = 2 };

            PipelineResponse response = await Process(pipeline, context);

            Assert.Equal(5, pre.Seen);
            List<string> log = batched.Log.ToList();
            // Each batch's x entry must come before its do entry; the order across batches is left
            // open.
            foreach ((string x, string done) in new[] { ("x:1,2", "do:10,20"), ("x:3,4", "do:30,40"), ("x:5", "do:50") })
                Assert.True(log.IndexOf(x) >= 0 && log.IndexOf(x) < log.IndexOf(done), string.Join(" ", log));
            // Three batches with two entries each make six.
            Assert.Equal(6, log.Count);
            Assert.Equal(new[] { 10, 20, 30, 40, 50 }, post.Seen);
            Assert.Equal(new[] { 10, 20, 30, 40, 50 }, response.ContextAs<NumbersContext>().Numbers);
            Assert.Equal(new[] { "pre", "tag 10,20", "tag 30,40", "tag 50", "post" }, response.Messages.Select(m => m.Description));
            Assert.All(response.Messages, m => Assert.Equal(pipeline.Id, m.PipelineId));
            // The PropData given with the context comes back on the response.
            Assert.Equal("tag", response.PropData.Get<string>());
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public async Task TerminateOnMessageErrorStopsTheBatchsLaterBehaviours(bool terminate, int laterRuns)
        {
            CountsRuns later = new CountsRuns();
            NeptunePipeline pipeline = new NeptunePipeline(new ReportsError(), later) { TerminateOnMessageError = terminate };

            PipelineResponse response = await Process(pipeline, new NumbersContext());

            // With termination on, the error from ReportsError keeps CountsRuns from running; with
            // it off, CountsRuns runs once. Either way a single error with code 7 is reported.
            Assert.Equal(laterRuns, later.Contexts.Count);
            Assert.Equal(7, Assert.Single(response.ErrorMessages).Code);
        }

        [Theory]
        [InlineData(false, 2, 1)]
        [InlineData(true, 0, 3)]
        public async Task BatchExceptionBecomesAMessageAndTerminateOnExceptionStopsTheOtherBatches(bool terminate, int laterRuns, int failureMessages)
        {
            CountsRuns later = new CountsRuns();
            NeptunePipeline pipeline = new NeptunePipeline(new FailsOnFirstItem(), later) { BatchSize = 1, TerminateOnException = terminate };

            PipelineResponse response = await Process(pipeline, new NumbersContext { Numbers = new List<int> { 1, 2, 3 } });

            // Off: the batch holding 1 fails with one code -1 message, and the other two batches
            // reach CountsRuns. On: CountsRuns never runs, and three code -1 messages are
            // reported.
            Assert.Equal(laterRuns, later.Contexts.Count);
            Assert.Equal(failureMessages, response.Messages.Count(m => m.Code == -1));
        }

        [Fact]
        public async Task PreBatchExceptionBecomesAMessageOrReachesTheCaller()
        {
            PostStep post = new PostStep();
            PipelineResponse response = await Process(new NeptunePipeline(new FailingPre(), post), new NumbersContext());

            // A pre-batch exception is reported as a code -1 message with its text, and the
            // post-batch step still runs.
            Message message = response.Messages.First();
            Assert.Equal((-1, "boom"), (message.Code, message.Description));
            Assert.NotNull(post.Seen);

            NeptunePipeline terminating = new NeptunePipeline(new FailingPre()) { TerminateOnException = true };
            // With TerminateOnException set, the same exception propagates out of the call.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Process(terminating, new NumbersContext()));
        }

        [Fact]
        public async Task ContextWithoutItemsRunsOnceWhole()
        {
            CountsRuns runs = new CountsRuns();
            NumbersContext context = new NumbersContext();

            PipelineResponse response = await Process(new NeptunePipeline(runs) { BatchSize = 2 }, context);

            // With no items there is no splitting: the behaviour gets the original instance once,
            // and the response returns that same instance.
            Assert.Same(context, Assert.Single(runs.Contexts));
            Assert.Same(context, response.Context);
        }
    }
}
