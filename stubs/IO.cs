// Stand-in for the engine's Carbon.Core.IO file access and binary streams. Not the engine's code:
// only the members the module calls. The engine is Windows-first, so '\' in a path is mapped to
// this host's separator.
using System.Collections.Generic;
using System.IO;

namespace Carbon.Core.IO
{
    public static class Directory
    {
        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, bool recursive)
        {
            return System.IO.Directory.EnumerateFiles(File.ToHost(path), searchPattern,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }
    }

    public static class File
    {
        internal static string ToHost(string path) => path.Replace('\\', System.IO.Path.DirectorySeparatorChar);

        public static bool Exists(string path) => System.IO.File.Exists(ToHost(path));

        public static Stream OpenRead(string path) => System.IO.File.OpenRead(ToHost(path));

        public static StreamReader OpenText(string path) => System.IO.File.OpenText(ToHost(path));

        /// <summary>The file's bytes, or null when there is no such file.</summary>
        public static byte[] OpenBytes(string path) => Exists(path) ? System.IO.File.ReadAllBytes(ToHost(path)) : null;
    }
}

namespace Carbon.Core.IO.Streams
{
    public class BinaryStreamWriter
    {
        private readonly BinaryWriter mWriter;

        public BinaryStreamWriter(Stream stream) { mWriter = new BinaryWriter(stream); }

        public void Write(ulong value) { mWriter.Write(value); mWriter.Flush(); }
    }

    public class BinaryStreamReader
    {
        private readonly BinaryReader mReader;

        public BinaryStreamReader(Stream stream) { mReader = new BinaryReader(stream); }

        public ulong ReadUInt64() => mReader.ReadUInt64();
    }
}

namespace Carbon.Core.Serialization
{
    using Carbon.Core.IO.Streams;

    public interface IBinaryStreamSerializable
    {
        void Write(BinaryStreamWriter writer);
        void Read(BinaryStreamReader reader);
    }
}
