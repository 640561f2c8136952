/*
 * Runs a three-step pipeline over the command-line arguments, then prints the merged items and
 * every message. CountItems runs once on the whole context. UpperCaseItems runs on each batch of
 * at most two items, followed by its Report. ReportResult runs once on the merged result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;

/// <summary>The caller's own execution attribute: the pipeline runs the methods that carry it.</summary>
public class RunAttribute : Attribute { }

public class ItemsContext : IContext
{
    public PropData PropData { get; set; } = new PropData();
    public List<string> Items { get; set; } = new List<string>();
}

public class CountItems : IBehaviour
{
    /// <summary>
    /// With arguments a b c this reports "3 items to process", since it sees the whole context
    /// before any splitting.
    /// </summary>
    [Run, PreBatchBehaviour]
    public void Count(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"{context.Items.Count} items to process");
}

public class UpperCaseItems : IBehaviour
{
    [Run]
    public void UpperCase(ItemsContext context, PipeContext pipe)
    {
        for (int i = 0; i < context.Items.Count; i++)
            context.Items[i] = context.Items[i].ToUpperInvariant();
    }

    /// <summary>
    /// It carries no Run attribute and follows UpperCase on the same batch, so it lists that batch
    /// already upper-cased.
    /// </summary>
    [BehaviourDo]
    public void Report(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"batch done: {string.Join(", ", context.Items)}");
}

public class ReportResult : IBehaviour
{
    [Run, PostBatchBehaviour]
    public void Report(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"merged: {string.Join(", ", context.Items)}");
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        // BatchSize 2 turns the arguments a b c into the batches [a, b] and [c].
        NeptunePipeline pipeline = new NeptunePipeline(new CountItems(), new UpperCaseItems(), new ReportResult()) { BatchSize = 2 };
        PipelineResponse response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(RunAttribute), pipeline, new ItemsContext { Items = args.ToList() });

        foreach (string item in response.ContextAs<ItemsContext>().Items)
            Console.WriteLine(item);
        foreach (Message message in response.Messages)
            Console.WriteLine(message.ToReportString());
    }
}
