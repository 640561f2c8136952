namespace quaritor.Neptune.Pipeline
{
    using System;

    /// <summary>
    /// Marker attribute with no members; any use of it is outside these files.
    /// </summary>
    public class BehaviourDoAttribute : Attribute { }
}
