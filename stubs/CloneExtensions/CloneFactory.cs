// Stand-in for the NuGet package "CloneExtensions", which is not served here. It offers the one
// member the client uses, GetClone, as a deep copy made by the DeepCloner package.
using Force.DeepCloner;

namespace CloneExtensions;

public static class CloneFactory
{
    /// <summary>A deep copy of <paramref name="source"/>.</summary>
    public static T GetClone<T>(this T source)
    {
        return source.DeepClone();
    }
}
