/*
 * Declares a database of ObjectBase objects that can be queried by type, by Suid or by name. It
 * also declares hooks for lazy loading, a root object for path autocompletion, and post-processing
 * that receives the database.
 */
#region Using Statements

using System;
using System.Collections.Generic;

#endregion

namespace Carbon.Attributes
{
    public interface IAttributeDatabase
    {
        AttributeSerializer Serializer { get; }
        IEnumerable<Type> Types        { get; }

        IEnumerable<ObjectBase> GetAll();
        IEnumerable<ObjectBase> GetAllStableOrder();

        /// <summary>
        /// Each type-filtered query takes an includeInheritedTypes flag that defaults to false. The
        /// generic overloads take the type from T.
        /// </summary>
        IEnumerable<ObjectBase> GetAll(Type ofType, bool includeInheritedTypes = false);
        IEnumerable<ObjectBase> GetAllStableOrder(Type ofType, bool includeInheritedTypes = false);

        IEnumerable<T> GetAll<T>(bool includeInheritedTypes = false) where T : ObjectBase;
        IEnumerable<T> GetAllStableOrder<T>(bool includeInheritedTypes = false) where T : ObjectBase;
        
        ObjectBase GetObject(Suid   objID);
        ObjectBase GetObject(string name);

        T GetObject<T>(Suid   objID) where T : ObjectBase;
        T GetObject<T>(string name)  where T : ObjectBase;

        /// <summary>
        /// IsLazyType and LazyLoadObject form the lazy-load pair, and implementations decide what
        /// the store flag does.
        /// </summary>
        bool IsLazyType(Type type);
        ObjectBase LazyLoadObject(Suid objID, bool store);
    }
    
    public interface IAutocompletePathContextProvider
    {
        object GetRootContextObject();
    }

    public interface IDatabasePostProcessor
    {
        /// <summary>
        /// PostProcess and OnLoad both receive the database itself, so implementers can look up
        /// other objects through it.
        /// </summary>
        void PostProcess(IAttributeDatabase attributeDB);
    }

    public interface IDatabasePostProcessorProvider
    {
        IEnumerable<IDatabasePostProcessor> PostProcessors { get; }
    }

    public interface IPostProcessed
    {
        void OnLoad(IAttributeDatabase attributeDB);
    }
}
