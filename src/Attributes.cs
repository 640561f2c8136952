namespace quaritor.Neptune.Pipeline
{
    using System;

    /// <summary>
    /// Marker attributes with no logic here; they are presumably read elsewhere to order behaviours
    /// around batching.
    /// </summary>
    public class PreBatchBehaviourAttribute : Attribute { }
    public class PostBatchBehaviourAttribute : Attribute { }
}
