// Stands in for the processor's SDK (Crestron.SimplSharp.CrestronIO): files and folders under a
// processor path such as \user\Data\... live at the same path under a root folder, named by the
// environment variable PROCESSOR_ROOT (default: the folder "processor" under the working directory).
using System;
using System.IO;
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    internal static class ProcessorPath
    {
        internal static string Map(string path)
        {
            string root = Environment.GetEnvironmentVariable("PROCESSOR_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "processor");
            return Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(ProcessorPath.Map(path));

        public static void Copy(string source, string target) => System.IO.File.Copy(ProcessorPath.Map(source), ProcessorPath.Map(target));

        public static DateTime GetLastWriteTime(string path) => System.IO.File.GetLastWriteTime(ProcessorPath.Map(path));

        public static void Delete(string path) => System.IO.File.Delete(ProcessorPath.Map(path));
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(ProcessorPath.Map(path));

        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(ProcessorPath.Map(path));
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path, Encoding encoding)
            : base(ProcessorPath.Map(path), encoding)
        {
        }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append, Encoding encoding)
            : base(ProcessorPath.Map(path), append, encoding)
        {
        }
    }
}
