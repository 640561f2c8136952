/*
 * Minimal context that only carries a PropData, created empty for each instance.
 */
namespace quaritor.Neptune.Pipeline
{
    public class BasePipelineContext : IContext
    {
        public PropData PropData { get; set; } = new PropData();
    }
}
