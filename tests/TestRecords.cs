/*
 * Defines the record types that the attribute tests serialize, walk and load, along with shared
 * helpers. Records builds records with set IDs and ID-only references, makes unique temp folders
 * and writes records through AttributeSerializer. CaptureLog swaps the process-wide Console.Error,
 * which is why test parallelization is disabled for the assembly.
 */
using System;
using System.IO;
using Carbon.Core.Collections;
using LitJson;
using Xunit;

[assembly: Carbon.Attributes.AttributeType]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Carbon.Attributes.Tests
{
    public enum Rarity { Common, Rare }

    public class Stats
    {
        public int Power { get; set; }
        public Stats Inner { get; set; }
    }

    /// <summary>
    /// A struct holding a class-typed field, giving the walk a value type that contains a
    /// reference.
    /// </summary>
    public struct Mount
    {
        public Stats Stats;
    }

    [AttributeType]
    public class WeaponAttributes : ObjectBase
    {
        public int Damage { get; set; }
        public Rarity Rarity { get; set; }
        public Suid Owner { get; set; }
        public Stats Stats { get; set; }
        public int[] Levels { get; set; }
        public Collection<Reference<WeaponAttributes>> Parts { get; set; } = new Collection<Reference<WeaponAttributes>>();
        public Reference<WeaponAttributes> Upgrade { get; set; }
        /// <summary>
        /// Points at LazyAttributes, whose AttributeType is given true unlike the other records
        /// here.
        /// </summary>
        public Reference<LazyAttributes> Lazy { get; set; }
        public Mount Mount { get; set; }

        /// <summary>
        /// Ignored in both directions, so it is neither written nor read.
        /// </summary>
        [JsonIgnoreAttribute(JsonIgnore.Both)]
        public string Scratch { get; set; }
    }

    [AttributeType(true)]
    public class LazyAttributes : ObjectBase
    {
        public Reference<WeaponAttributes> Weapon { get; set; }
    }

    [AttributeType]
    public class BrokenAttributes : ObjectBase, IPostProcessed
    {
        /// <summary>
        /// Loading this record always throws, whatever database is passed in.
        /// </summary>
        void IPostProcessed.OnLoad(IAttributeDatabase attributeDB) => throw new InvalidOperationException("broken on purpose");
    }

    static class Records
    {
        /// <summary>
        /// The default name is the type name plus the ID; for example,
        /// Make&lt;WeaponAttributes&gt;(10) is named "WeaponAttributes10".
        /// </summary>
        public static T Make<T>(ulong id, string name = null) where T : ObjectBase, new()
            => new T { _ID = new Suid(id), Name = name ?? typeof(T).Name + id };

        public static Reference<T> RefTo<T>(ulong id) where T : ObjectBase
        {
            var reference = new Reference<T>();
            // The reference holds only the ID, with a null object.
            reference.SetReferenceObject(null, new Suid(id));
            return reference;
        }

        public static string NewFolder()
        {
            // A fresh GUID under the system temp folder keeps each caller's files apart.
            var folder = Path.Combine(Path.GetTempPath(), "carbon-attributes-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes the record to root/relativePath through the module's serializer.</summary>
        public static string Write(string root, string relativePath, ObjectBase record)
        {
            var path = Path.Combine(root, relativePath);
            // Subfolders in relativePath, such as "PoolAttributes/", are created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new AttributeSerializer().Serialize(record, path);
            return path;
        }

        /// <summary>Runs the action and gives back what it logged.</summary>
        public static string CaptureLog(Action action)
        {
            var previous = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            // The previous writer is restored even when the action throws, so later output is not
            // captured.
            try { action(); }
            finally { Console.SetError(previous); }
            return log.ToString();
        }
    }
}
