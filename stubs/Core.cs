// Stand-in for the engine's Carbon.Core basics (logging, asserts, reflection helpers, metadata
// attributes, value types, extension and string helpers) that the module calls. Not the engine's
// code: only the members the module uses, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Carbon.Core
{
    public static class Log
    {
        public enum Channel { eDefault, eBank, eManager, AttributeSource, AttributeArchive, AttributeDatabase }

        public static void Error(Channel channel, string format, params object[] args)
        {
            Console.Error.WriteLine($"[{channel}] Error: {(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args))}");
        }

        public static void Error(object context, Channel channel, string format, params object[] args)
        {
            Error(channel, $"({context}) {format}", args);
        }

        public static void Exception(Channel channel, Exception exception)
        {
            Console.Error.WriteLine($"[{channel}] Exception: {exception}");
        }
    }

    public static class Debug
    {
        /// <summary>Fatal assert: throws when the condition fails.</summary>
        public static void fAssert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>Error assert: logs when the condition fails and goes on.</summary>
        public static void eAssert(bool condition, string message)
        {
            if (!condition)
                Log.Error(Log.Channel.eDefault, "Assert failed: {0}", message);
        }

        public static void LogException(Exception exception)
        {
            Log.Exception(Log.Channel.eDefault, exception);
        }
    }

    public static class ReflectionTypeHelpers
    {
        public static class GetType<T>
        {
            public static readonly Type kType = typeof(T);
        }

        public static bool HasAttribute<TAttribute>(ICustomAttributeProvider target, bool inherit) where TAttribute : Attribute
        {
            return target.IsDefined(typeof(TAttribute), inherit);
        }

        public static IEnumerable<Type> GetTypesInAssembly(Assembly assembly, Predicate<Type> predicate, bool includeNonPublic)
        {
            return (includeNonPublic ? assembly.GetTypes() : assembly.GetExportedTypes()).Where(t => predicate(t));
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PropertyMetadataAttribute : Attribute
    {
        public PropertyMetadataAttribute() { }

        public PropertyMetadataAttribute(bool userFacing, string displayName, string category = null, string description = null)
        {
            UserFacing = userFacing;
            DisplayName = displayName;
            Category = category;
            Description = description;
        }

        public bool Mutable { get; set; } = true;
        public bool UserFacing { get; set; }
        public string DisplayName { get; }
        public string Category { get; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DirectCopyOnMigrationAttribute : Attribute { }

    public struct IntRect { }

    public struct IntVector2 { }

    public struct Colour { }

    public enum TargetType { }
}

namespace Carbon.Core.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>The selected value of an object, or the default when the object is null.</summary>
        public static TResult TryGet<T, TResult>(this T obj, Func<T, TResult> selector) where T : class
        {
            return obj == null ? default : selector(obj);
        }

        /// <summary>The requested parts of an editor label, one a line, else the object's ToString().</summary>
        public static string DefaultEditorDisplayString(this object obj, string typeInfo, string fileNameInfo)
        {
            var parts = new[] { typeInfo, fileNameInfo }.Where(s => s != null).ToArray();
            return parts.Length > 0 ? string.Join("\n", parts) : obj.ToString();
        }
    }
}

namespace Carbon.Core.Utility
{
    public static class StringHelper
    {
        public static string CapitalizeFirstLetterAndLowercaseRest(string s)
        {
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }
    }
}

// Namespaces of the engine that the module imports but calls nothing from.
namespace Carbon.Core.Async { }
namespace Carbon.Core.Resource { }
namespace Carbon.Core.Diagnostics { }
namespace Carbon.Core.Reflection { }
namespace Carbon.Core.Collections.Extensions { }
namespace Carbon.Localization { }
