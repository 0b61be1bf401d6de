using System.IO;

/// <summary>
/// The reader of the part's hidden string resources. The strings stay hidden in this build: no
/// resource and no decoder ship with it, so reading them stops here.
/// </summary>
internal static class x
{
    public static Stream gc(Stream stream)
    {
        throw new NotSupportedException("The part's hidden string resources are not decoded in this build.");
    }
}
