/*
 * Exercises the helpers around the pipeline: PropData storing values by type name, and PipeContext
 * messages read through PipelineResponse. It also covers MethodInfoHelper and MethodInvoker
 * finding and calling attributed methods, plus TypeInterfaceCache and NeptunePipelineEvent.
 * Invokable gives its methods different attribute sets, so each lookup filter returns a different
 * answer.
 */
namespace quaritor.Neptune.Pipeline.Tests
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using quaritor.Tech.Unity;
    using Xunit;

    public interface IRuns
    {
        string Run(int value);
    }

    /// <summary>
    /// Run carries only X, Pre carries both X and PreBatchBehaviour, and Later carries only
    /// PreBatchBehaviour.
    /// </summary>
    public class Invokable : IRuns
    {
        [X] public string Run(int value) => "plain " + value;
        [X, PreBatchBehaviour] public async Task Pre() => await Task.Yield();
        [PreBatchBehaviour] public async Task<string> Later(string value) { await Task.Yield(); return "later " + value; }
    }

    public class HelperTests
    {
        [Fact]
        public void PropDataKeepsValuesByTypeName()
        {
            PropData data = new PropData("text", 3);
            data.Set(4.5);

            // The int passed to the constructor is found under its type name, Int32.
            Assert.Equal(("text", 3, 4.5), (data.Get<string>(), data["Int32"], data.Get<double>()));
            Assert.True(data.TryGet(out int number) && number == 3);
            // Only an int was stored, so asking for a long fails instead of converting.
            Assert.False(data.TryGet(out long _));
        }

        [Fact]
        public void ResponseReportsMessagesAndErrors()
        {
            PipeContext pipe = new PipeContext { PipelineId = "p1", CurrentBehaviourType = typeof(Invokable) };
            pipe.AddMessage("note");
            pipe.AddError(7, "bad");
            NumbersContext context = new NumbersContext();
            PipelineResponse response = new PipelineResponse { Context = context, Messages = pipe.Messages };

            Assert.True(response.HasError);
            Message error = Assert.Single(response.ErrorMessages);
            Assert.NotNull(error.StackTrace);
            Assert.Same(context, response.ContextAs<NumbersContext>());
            // Columns are padded to fixed widths: the id to 5, the behaviour type name to 15 and
            // the code to 4.
            Assert.Equal("[ID: p1   ] [Invokable      ] [Code: 7   ] bad", error.ToReportString());
        }

        [Fact]
        public async Task FindsAndInvokesBehaviourMethods()
        {
            Invokable target = new Invokable();
            // With only a list, a method matches if it carries any listed attribute, giving Pre
            // and Later in declaration order.
            Assert.Equal(new[] { "Pre", "Later" }, MethodInfoHelper.GetMethodWithAttribute(typeof(Invokable), new List<System.Type> { typeof(PreBatchBehaviourAttribute) }).Select(m => m.Name));
            // Adding X as the main attribute requires it as well, which leaves only Pre.
            Assert.Equal("Pre", Assert.Single(MethodInfoHelper.GetMethodWithAttribute(typeof(Invokable), typeof(XAttribute), new List<System.Type> { typeof(PreBatchBehaviourAttribute) })).Name);

            Assert.Equal("plain 2", await MethodInvoker.InvokeMethodAsync(target, MethodInfoHelper.GetMethod(typeof(Invokable), typeof(IRuns)), 2));
            // An awaited Task with no result yields null, while the Task<string> below yields its
            // string.
            Assert.Null(await MethodInvoker.InvokeMethodAsync(target, typeof(Invokable).GetMethod("Pre")));
            Assert.Equal("later x", await MethodInvoker.InvokeMethodAsync(target, typeof(Invokable).GetMethod("Later"), "x"));
        }

        [Fact]
        public void ChecksInterfaceImplementation()
        {
            Assert.True(TypeInterfaceCache.ImplementsInterface(typeof(List<int>), typeof(IList)));
            Assert.False(TypeInterfaceCache.ImplementsInterface(typeof(string), typeof(IList)));
        }

        [Fact]
        public void BuildsProgressEvents()
        {
            NeptunePipelineEvent created = NeptunePipelineEvent.Create<Invokable>(default(ProgressType), 1, 5, new List<object> { 1, 2 });
            // Create uses its type argument as the event id.
            Assert.Equal((typeof(Invokable), 1, 5), (created.EventId, created.CurrentProgress, created.TotalProgress));
            Assert.Equal(new[] { 1, 2 }, created.ItemsAs<int>());

            NeptunePipelineEvent populated = NeptunePipelineEvent.Populate(created, default(ProgressType), "next", 2, 5);
            Assert.Equal(("next", 2), (populated.EventId, populated.CurrentProgress));
            // Populate sets a string id and new progress, and the event it returns has no items.
            Assert.Empty(populated.ItemsAs<int>());
        }
    }
}
