using System;
using Carbon.Attributes;

[assembly: AttributeType]

namespace Carbon.Attributes
{
    /// <summary>
    /// Marks a record type that loaders register, and an assembly whose record types they search.
    /// Records of a lazy type are indexed by id and read only when first asked for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, Inherited = false)]
    public sealed class AttributeTypeAttribute : Attribute
    {
        public bool IsLazy { get; }

        public AttributeTypeAttribute(bool isLazy = false)
        {
            IsLazy = isLazy;
        }
    }
}
