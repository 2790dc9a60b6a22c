/*
 * Forwards every IAttributeDatabase query to an inner database that exists only after the bound
 * post-processor provider raises Activated. Bind stores the provider and subscribes a handler that
 * builds the inner database by passing that provider to the factory given at construction. Until
 * that event fires, each query returns null because of the null-conditional access on the inner
 * database. SetUp and TearDown do no work, so the only order the service relies on is Bind first,
 * then Activated.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

using Carbon.Core;
using Carbon.Core.Services;

namespace Carbon.Attributes
{
    /// <summary>
    /// Every interface member is implemented explicitly, so callers reach them only through
    /// IAttributeDatabase, ISetUp or IUse.
    /// </summary>
    public class AttributeDatabaseService : ISetUp, IAttributeDatabase, IUse<IDatabasePostProcessorProvider>
    {
        /// <summary>
        /// Builds the inner database when the provider raises Activated.
        /// </summary>
        Func<IDatabasePostProcessorProvider, IAttributeDatabase> mFactory;
        IDatabasePostProcessorProvider mPostProcessorProvider;
        /// <summary>
        /// Null until the first Activated event; afterwards it holds whatever the factory returned
        /// last.
        /// </summary>
        IAttributeDatabase mAttributeDB;

        public AttributeDatabaseService(Func<IDatabasePostProcessorProvider, IAttributeDatabase> factory)
        {
            mFactory = factory;
        }
        
        AttributeSerializer IAttributeDatabase.Serializer
        {
            // Before activation this yields null rather than throwing, and the same pattern holds
            // for every query below.
            get { return mAttributeDB?.Serializer; }
        }

        IEnumerable<Type> IAttributeDatabase.Types
        {
            get { return mAttributeDB?.Types; }
        }

        void IUse<IDatabasePostProcessorProvider>.Bind(IDatabasePostProcessorProvider service)
        {
            mPostProcessorProvider = service;
            // The handler captures service, and the factory runs again each time Activated is
            // raised, replacing the previous inner database with the new result.
            mPostProcessorProvider.Activated += delegate { mAttributeDB = mFactory(service); };
        }

        IEnumerable<ObjectBase> IAttributeDatabase.GetAll()
        {
            return mAttributeDB?.GetAll();
        }

        IEnumerable<ObjectBase> IAttributeDatabase.GetAll(Type ofType, bool includeInheritedTypes)
        {
            return mAttributeDB?.GetAll(ofType, includeInheritedTypes);
        }

        IEnumerable<T> IAttributeDatabase.GetAll<T>(bool includeInheritedTypes)
        {
            return mAttributeDB?.GetAll<T>(includeInheritedTypes);
        }

        IEnumerable<ObjectBase> IAttributeDatabase.GetAllStableOrder()
        {
            return mAttributeDB?.GetAllStableOrder();
        }

        IEnumerable<ObjectBase> IAttributeDatabase.GetAllStableOrder(Type ofType, bool includeInheritedTypes)
        {
            return mAttributeDB?.GetAllStableOrder(ofType, includeInheritedTypes);
        }

        IEnumerable<T> IAttributeDatabase.GetAllStableOrder<T>(bool includeInheritedTypes)
        {
            return mAttributeDB?.GetAllStableOrder<T>(includeInheritedTypes);
        }

        ObjectBase IAttributeDatabase.GetObject(string name)
        {
            return mAttributeDB?.GetObject(name);
        }

        ObjectBase IAttributeDatabase.GetObject(Suid objID)
        {
            return mAttributeDB?.GetObject(objID);
        }

        T IAttributeDatabase.GetObject<T>(string name)
        {
            return mAttributeDB?.GetObject<T>(name);
        }

        T IAttributeDatabase.GetObject<T>(Suid objID)
        {
            return mAttributeDB?.GetObject<T>(objID);
        }

        void ISetUp.SetUp()
        {
        }

        void ISetUp.TearDown()
        {
        }
    }
}
