// Stand-in for the maker's quaritor.Tech.Unity package, which can't be had here: only the two
// types that NeptunePipelineEvent names, with no members since no code uses any.
namespace quaritor.Tech.Unity
{
    public interface IEvent { }

    public enum ProgressType { }
}
