namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Implemented by a caller's behaviour classes; the pipeline finds their methods by attribute.
    /// </summary>
    public interface IBehaviour { }
}
