// Stand-in for the engine's Carbon.Core.Collections and Carbon.Core.Numerics types that the module
// names. Not the engine's code: only what the module uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Carbon.Core.Collections
{
    public class Collection<T> : List<T>
    {
        public Collection() { }

        public Collection(int capacity) : base(capacity) { }
    }

    public class BBIHashSet<T> : HashSet<T>
    {
        /// <summary>The capacity is only an estimate; the set grows as needed.</summary>
        public BBIHashSet(int capacity) { }
    }

    public static class EmptyArray<T>
    {
        public static readonly T[] Empty = new T[0];
    }

    public sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Default = new ReferenceEqualityComparer();

        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    public class DereferenceConverter { }
}

namespace Carbon.Core.Numerics.Q64
{
    public struct Real { }

    public struct Vector2 { }

    public struct Vector3 { }
}
