// Stand-in for Path.IsPathFullyQualified, which net48 and Polyfill lack (ReleaseStore.ValidAck calls it).
using System.IO;

namespace VeldeLia.Launcher;

static class PathStandIn
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }
}
