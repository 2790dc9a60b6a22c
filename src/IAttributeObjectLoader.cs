/*
 * Contract for loaders: the types served, which are lazy, opening one attribute by ID, and loading
 * all objects with failures.
 */
using System;
using System.Collections.Generic;
using Carbon.Core;

namespace Carbon.Attributes
{
    public interface IAttributeObjectLoader
    {
        IEnumerable<Type> Types { get; }
        bool IsLazyType(Type type);
        AttributeFile OpenAttributeFileForReading(Suid attributeId);

        IEnumerable<AttributeLoadFailure> LoadAllObjects(out IEnumerable<ObjectBase> included, out IEnumerable<Suid> excluded);
    }
}
