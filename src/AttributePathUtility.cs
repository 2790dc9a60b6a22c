/*
 * Maps attribute paths to and from paths of another IPathSystem relative to a root, and derives
 * the folder used for a type. A path under the given root is made relative to it; any other path
 * is combined with a root instead. AttributePath.Empty is the result for a path with no
 * components.
 */
using System;

using Carbon.Core;

namespace Carbon.Attributes
{
    public static class AttributePath
    {
        public static readonly Path<AttributePathSystem> Empty = new Path<AttributePathSystem>("");
    }

    public static class AttributePathUtility
    {
        /// <summary>
        /// The folder that holds the files of a type: the type's short name.
        /// </summary>
        public static Path<AttributePathSystem> GetTypeRoot(Type type)
        {
            // Type.Name carries no namespace, so types with the same short name in different
            // namespaces share one root.
            return new Path<AttributePathSystem>(type.Name);
        }

        /// <summary>
        /// The first component of a path, without its separator.
        /// </summary>
        public static Path<AttributePathSystem> SplitTypeRoot(Path<AttributePathSystem> path)
        {
            // Only the first element from Split is used. "Item/x" gives "Item", but a path
            // starting with "/" gives an empty path, because its first element is the lone
            // separator.
            foreach (var component in AttributePathSystem.Default.Split(path.Value))
                return new Path<AttributePathSystem>(component.TrimEnd(AttributePathSystem.kSeparator));
            // Reached only when the path has no characters.
            return AttributePath.Empty;
        }

        public static bool IsRoot(this Carbon.Core.Path<AttributePathSystem> path)
        {
            return path == AttributePathSystem.Root;
        }

        public static Path<TPathSystem> ToSourcePath<TPathSystem>(this Path<AttributePathSystem> path, Path<TPathSystem> sourceRoot)
            where TPathSystem : IPathSystem, new()
        {
            // The attribute root has no source path, so null is returned.
            if (path == AttributePathSystem.Root)
                return null;

            if (path.StartsWith(sourceRoot))
            {
                string relative = path.RelativeTo(sourceRoot);
                return new Path<TPathSystem>(relative);
            }
            else
            {
                // A path outside sourceRoot is appended to it using the + operator of
                // Path<TPathSystem>.
                return sourceRoot + path.ToPathString();
            }
        }

        public static Path<AttributePathSystem> FromSourcePath<TPathSystem>(Path<TPathSystem> relativePath)
            where TPathSystem : IPathSystem, new()
        {
            // The root used is the target system's separator alone, for example "/" when
            // DefaultSeparator is '/'.
            return FromSourcePath(relativePath, new Path<TPathSystem>(new TPathSystem().DefaultSeparator + ""));
        }

        public static Path<AttributePathSystem> FromSourcePath<TPathSystem>(Path<TPathSystem> fullPath, Path<TPathSystem> rootPath)
            where TPathSystem : IPathSystem, new()
        {
            if (fullPath.StartsWith(rootPath))
            {
                string relative = fullPath.RelativeTo(rootPath);
                return new Path<AttributePathSystem>(relative);
            }
            else
            {
                // A path outside rootPath keeps its full text, prefixed with the attribute root
                // "/".
                return AttributePathSystem.Root + fullPath.ToPathString();
            }
        }

        public static Path<AttributePathSystem> FromDirectory<TPathSystem>(Path<TPathSystem> relativePath)
            where TPathSystem : IPathSystem, new()
        {
            return FromDirectory(relativePath, new Path<TPathSystem>(new TPathSystem().DefaultSeparator + ""));
        }

        public static Path<AttributePathSystem> FromDirectory<TPathSystem>(Path<TPathSystem> fullPath, Path<TPathSystem> rootPath)
            where TPathSystem : IPathSystem, new()
        {
            // There is no StartsWith check here, so fullPath must already lie under rootPath for
            // RelativeTo to cut the right prefix.
            string relative = fullPath.RelativeTo(rootPath);
            return new Path<AttributePathSystem>(relative);
        }
    }
}
