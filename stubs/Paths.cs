// Stand-in for the engine's Carbon.Core path types: Path<T> over a path system, the host and
// Windows path systems, and their element and property types. Not the engine's code: only the
// members the module calls, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Carbon.Core
{
    public interface IPathSystem
    {
        StringComparer Comparer { get; }
        char DefaultSeparator { get; }
        bool Equivalent(string pathA, string pathB);
        bool IsExtensionSeparator(char c);
        bool IsPathSeparator(char c);
        string RelativeTo(string path, string rootPath);
        bool StartsWith(string path, string rootPath);
        /// <summary>The path in the portable form, '/'-separated.</summary>
        string ToPathString(string path);
    }

    public enum PathElementKind { Separator, Component, Parent, Self }

    public struct PathElement
    {
        public PathElementKind Kind;
        public int StartIndex;
        public int Length;
    }

    [Flags]
    public enum PathProperty
    {
        None = 0,
        Valid = 1 << 0,
        Component = 1 << 1,
        Invalid = 1 << 2,
        TooLong = 1 << 3,
        ForbiddenUnderscoreHack = 1 << 4,
    }

    /// <summary>A path string of one path system; compares and hashes as that system does.</summary>
    public class Path<T> : IEquatable<Path<T>> where T : IPathSystem, new()
    {
        public static readonly T PathSystem = new T();

        public string Value { get; }

        public Path(string value) { Value = value ?? ""; }

        public static Path<T> Raw(string value) => new Path<T>(value);

        /// <summary>Every separator the system accepts becomes its default one.</summary>
        public static Path<T> MakeNormal(string value)
            => new Path<T>(new string(value.Select(c => PathSystem.IsPathSeparator(c) ? PathSystem.DefaultSeparator : c).ToArray()));

        public static bool EquivalentStr(string pathA, string pathB) => PathSystem.Equivalent(pathA, pathB);

        public bool IsDirectory => Value.Length > 0 && PathSystem.IsPathSeparator(Value[Value.Length - 1]);

        public bool StartsWith<TRoot>(Path<TRoot> root) where TRoot : IPathSystem, new()
            => PathSystem.StartsWith(Value, root.Value);

        public Path<T> RelativeTo<TRoot>(Path<TRoot> root) where TRoot : IPathSystem, new()
            => new Path<T>(PathSystem.RelativeTo(Value, root.Value));

        public string ToPathString() => PathSystem.ToPathString(Value);

        int LastSeparator() => Value.TrimEnd(PathSystem.DefaultSeparator).LastIndexOf(PathSystem.DefaultSeparator);

        static int ExtensionIndex(string name)
        {
            for (int i = name.Length - 1; i > 0; i--)
                if (PathSystem.IsExtensionSeparator(name[i]))
                    return i;
            return name.Length;
        }

        /// <summary>The last component without its extension.</summary>
        public string GetFileName()
        {
            var name = Value.Substring(LastSeparator() + 1);
            return name.Substring(0, ExtensionIndex(name));
        }

        /// <summary>The extension of the last component, with its separator; empty when there is none.</summary>
        public string GetExtension()
        {
            var name = Value.Substring(LastSeparator() + 1);
            return name.Substring(ExtensionIndex(name));
        }

        /// <summary>All but the last component, without a trailing separator.</summary>
        public Path<T> GetDirectory() => new Path<T>(Value.Substring(0, Math.Max(LastSeparator(), 0)));

        /// <summary>
        /// Joins with one separator, in this system's form; an empty or null path gives the other
        /// part alone.
        /// </summary>
        public static Path<T> operator +(Path<T> path, string component)
        {
            var left = path?.Value ?? "";
            int end = left.Length, start = 0;
            while (end > 0 && PathSystem.IsPathSeparator(left[end - 1]))
                end--;
            while (start < component.Length && PathSystem.IsPathSeparator(component[start]))
                start++;
            return new Path<T>(left.Length == 0 ? component : left.Substring(0, end) + PathSystem.DefaultSeparator + MakeNormal(component.Substring(start)).Value);
        }

        public static bool operator ==(Path<T> a, Path<T> b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(Path<T> a, Path<T> b) => !(a == b);

        public static implicit operator string(Path<T> path) => path?.ToPathString();

        public bool Equals(Path<T> other) => !(other is null) && PathSystem.Equivalent(Value, other.Value);

        public override bool Equals(object obj) => Equals(obj as Path<T>);

        public override int GetHashCode() => PathSystem.Comparer.GetHashCode(Value);

        public override string ToString() => Value;
    }

    /// <summary>File system paths: separators, case rule and prefix tests.</summary>
    public abstract class FileSystemPathSystem : IPathSystem
    {
        public abstract StringComparer Comparer { get; }
        public abstract char DefaultSeparator { get; }
        public abstract bool IsPathSeparator(char c);

        public bool Equivalent(string pathA, string pathB) => Comparer.Equals(pathA, pathB);

        public bool IsExtensionSeparator(char c) => c == '.';

        public bool StartsWith(string path, string rootPath)
            => path.Length >= rootPath.Length && Comparer.Equals(path.Substring(0, rootPath.Length), rootPath);

        /// <summary>What follows the root; a root without a trailing separator leaves one at the start.</summary>
        public string RelativeTo(string path, string rootPath) => path.Substring(rootPath.Length);

        public string ToPathString(string path) => new string(path.Select(c => IsPathSeparator(c) ? '/' : c).ToArray());
    }

    public class HostPathSystem : FileSystemPathSystem
    {
        public override StringComparer Comparer => StringComparer.Ordinal;
        public override char DefaultSeparator => System.IO.Path.DirectorySeparatorChar;
        public override bool IsPathSeparator(char c) => c == System.IO.Path.DirectorySeparatorChar || c == System.IO.Path.AltDirectorySeparatorChar;
    }

    public class WindowsPathSystem : FileSystemPathSystem
    {
        public static readonly WindowsPathSystem Default = new WindowsPathSystem();
        const int kMaxPath = 260;
        static readonly char[] sInvalidChars = "<>:\"|?*".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        public override StringComparer Comparer => StringComparer.OrdinalIgnoreCase;
        public override char DefaultSeparator => '\\';
        public override bool IsPathSeparator(char c) => c == '\\' || c == '/';

        public PathProperty GetProperties(string path)
        {
            var properties = path.IndexOfAny(sInvalidChars) >= 0 ? PathProperty.Invalid : PathProperty.Valid;
            return path.Length >= kMaxPath ? properties | PathProperty.TooLong : properties;
        }
    }

    public static class HostPathUtility
    {
        /// <summary>The full form of a folder path, ending in a separator.</summary>
        public static Path<HostPathSystem> MakeCanonical(string path)
        {
            var full = System.IO.Path.GetFullPath(path);
            return new Path<HostPathSystem>(full.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar);
        }
    }
}
