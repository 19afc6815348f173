// Stand-in for the processor SDK's Crestron.SimplSharp.CrestronIO. The processor's file system
// ignores the case of names, so each name in a path is matched to an existing entry regardless
// of case, else kept as given.
using System;
using System.Linq;

namespace Crestron.SimplSharp.CrestronIO
{
    public enum FileMode
    {
        Create = System.IO.FileMode.Create,
        Open = System.IO.FileMode.Open
    }

    public enum FileAccess
    {
        Read = System.IO.FileAccess.Read,
        Write = System.IO.FileAccess.Write
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(Paths.Resolve(path));

        public static void Delete(string path) => System.IO.File.Delete(Paths.Resolve(path));

        public static DateTime GetCreationTime(string path) => System.IO.File.GetCreationTime(Paths.Resolve(path));

        public static DateTime GetLastWriteTime(string path) => System.IO.File.GetLastWriteTime(Paths.Resolve(path));
    }

    public static class Directory
    {
        /// <summary>The program's folder.</summary>
        public static string GetApplicationDirectory() => AppContext.BaseDirectory;

        /// <summary>The root that the program's paths start from: this machine's own root.</summary>
        public static string GetApplicationRootDirectory() => string.Empty;
    }

    public class FileStream : System.IO.FileStream
    {
        public FileStream(string path, FileMode mode, FileAccess access)
            : base(Paths.Resolve(path), (System.IO.FileMode)mode, (System.IO.FileAccess)access)
        {
        }
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(FileStream stream) : base(stream)
        {
        }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(FileStream stream) : base(stream)
        {
        }
    }

    internal static class Paths
    {
        public static string Resolve(string path)
        {
            var parent = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
                return path;

            parent = Resolve(parent);
            var name = System.IO.Path.GetFileName(path);
            var given = System.IO.Path.Combine(parent, name);
            if (System.IO.Path.Exists(given) || !System.IO.Directory.Exists(parent))
                return given;

            return System.IO.Directory.EnumerateFileSystemEntries(parent).FirstOrDefault(e =>
                string.Equals(System.IO.Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) ?? given;
        }
    }
}
