/*
 * Contract for contexts that carry a PropData bag through the pipeline.
 */
namespace quaritor.Neptune.Pipeline
{
    public interface IContext
    {
        PropData PropData { get; set; }
    }
}
