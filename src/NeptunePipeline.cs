/*
 * Holds one pipeline's settings: each instance gets a fresh GUID as its Id and its own copy of the
 * behaviours passed in, plus an event callback, batch sizes and termination flags that are off by
 * default.
 */
namespace quaritor.Neptune.Pipeline
{
    using System;
    using System.Collections.Generic;


    public class NeptunePipeline
    {
        public string Id { get; set; }
        public List<IBehaviour> Behaviours { get; set; }
        public Action<NeptunePipelineEvent> OnEvent { get; set; }
        public int SequentialBatchSize { get; set; } = 1;
        /// <summary>
        /// The default of int.MaxValue puts everything in one batch unless a smaller size is set.
        /// </summary>
        public int BatchSize { get; set; } = int.MaxValue;
        /// <summary>If enabled, pipeline stops running behaviours when messages are added</summary>
        public bool TerminateOnMessageError { get; set; } = false;
        public bool TerminateOnException { get; set; } = false;
        public NeptunePipeline(params IBehaviour[] behaviours)
        {
            Id = Guid.NewGuid().ToString();
            Behaviours = new List<IBehaviour>(behaviours);
        }
    }
}
