namespace quaritor.Neptune.Pipeline
{
    using System;

    /// <summary>
    /// Mark a behaviour method that runs on the whole context before batching, or on the merged
    /// context after it; PipelineProcessesAsync keeps such methods out of the batched phase.
    /// </summary>
    public class PreBatchBehaviourAttribute : Attribute { }
    public class PostBatchBehaviourAttribute : Attribute { }
}
