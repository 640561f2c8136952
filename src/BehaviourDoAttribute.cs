namespace quaritor.Neptune.Pipeline
{
    using System;

    /// <summary>
    /// Marks a behaviour's second method, which PipelineProcessesAsync runs after the method that
    /// carries the execution attribute.
    /// </summary>
    public class BehaviourDoAttribute : Attribute { }
}
