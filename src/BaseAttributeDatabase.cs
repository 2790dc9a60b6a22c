/*
 * Keeps the records that one IAttributeObjectLoader gives in three indexes (by Suid, by name and
 * by exact type) and answers every query from them. Load must run first. It fills mTypes and the
 * indexes, links references through this database's own lookups and, when asked, runs OnLoad and
 * the post processors. LazyLoadObject later reads single records that Load left out and can add
 * them to the Suid and name indexes. GetAll only forwards to GetAllStableOrder, so both give the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core;
using Carbon.Core.Collections;

namespace Carbon.Attributes
{
    /// <summary>
    /// Holds the records of one loader, reached by Suid, by name and by type: the base database
    /// that a DeltaAttributeDatabase layers over.
    /// </summary>
    public class BaseAttributeDatabase : IAttributeDatabase
    {
        private readonly IAttributeObjectLoader mLoader;
        private readonly Dictionary<Suid, ObjectBase> mObjectsBySuid = new Dictionary<Suid, ObjectBase>();
        /// <summary>
        /// Name keys use the attribute path comparer, so the tests' lookup of "biggun" finds
        /// BigGun.
        /// </summary>
        private readonly Dictionary<string, ObjectBase> mObjectsByName = new Dictionary<string, ObjectBase>(AttributePathSystem.Default.Comparer);
        private readonly Dictionary<Type, ObjectBase[]> mObjectsByType = new Dictionary<Type, ObjectBase[]>();
        /// <summary>
        /// Null until Load runs. After that it holds every type the loader knows, sorted by name,
        /// and this fixes the order of GetAllStableOrder with inherited types.
        /// </summary>
        private Type[] mTypes;

        public BaseAttributeDatabase(IAttributeObjectLoader loader)
        {
            mLoader = loader;
        }

        public AttributeSerializer Serializer { get; } = new AttributeSerializer();

        public IEnumerable<Type> Types => mTypes;

        /// <summary>
        /// Loads every record of the loader, links references and, when doOnLoad is true, runs
        /// OnLoad (unloading the records whose OnLoad throws) and then the database post processors.
        /// </summary>
        public ICollection<AttributeLoadFailure> Load(bool doOnLoad, IEnumerable<IDatabasePostProcessor> databasePostProcessors = null)
        {
            // Failures start as the loader's own; the excluded IDs are not kept.
            var failures = mLoader.LoadAllObjects(out var included, out _).ToList();
            mTypes = mLoader.Types.OrderBy(t => t.Name).ToArray();
            foreach (var obj in included)
                mObjectsBySuid[obj.ID] = obj;

            AttributeDatabaseHelper.BuildTypeIndex(mObjectsBySuid, mObjectsByType);
            // The filter is checked as each record is added, so when two records share a name only
            // the first one met is indexed, and Add never throws on the duplicate.
            foreach (var obj in mObjectsBySuid.Values.Where(o => !mObjectsByName.ContainsKey(o.Name)))
                mObjectsByName.Add(obj.Name, obj);
            // References are linked only once all three indexes are filled, because targets are
            // looked up through this database. Unresolved IDs come back as failures, such as
            // Hints' reference to Suid(99) in the tests.
            failures.AddRange(AttributeDatabaseUtility.ResolveReferences(this));

            if (doOnLoad)
            {
                // Materialized so that the failed records can be removed below; each failure
                // carries its record in Obj.
                var onLoadFailures = AttributeDatabaseUtility.DoPostProcessedOnLoad(this).ToList();
                failures.AddRange(onLoadFailures);
                foreach (var failure in onLoadFailures)
                {
                    // A record whose OnLoad failed is taken out of every index, so GetObject and
                    // GetAll no longer see it (Broken, Suid 40, in the tests).
                    mObjectsBySuid.Remove(failure.Obj.ID);
                    mObjectsByName.Remove(failure.Obj.Name);
                    mObjectsByType[failure.Obj.AttributeType] = mObjectsByType[failure.Obj.AttributeType].Where(o => o != failure.Obj).ToArray();
                }
                // Runs after the removals, so processors see only the records that loaded; a null
                // list counts as none.
                AttributeDatabaseUtility.DoDatabasePostProcessors(this, databasePostProcessors ?? EmptyArray<IDatabasePostProcessor>.Empty);
            }

            return failures;
        }

        public bool IsLazyType(Type type)
        {
            return mLoader.IsLazyType(type);
        }

        /// <summary>
        /// The loaded record, else the record read through the loader, linked and post processed;
        /// null when the loader cannot give it.
        /// </summary>
        public ObjectBase LazyLoadObject(Suid objID, bool store)
        {
            // An indexed record wins, so a record stored by an earlier call comes back as the same
            // instance.
            var loaded = GetObject(objID);
            if (loaded != null)
                return loaded;

            var attributeFile = mLoader.OpenAttributeFileForReading(objID);
            // The loader gives null contents for an ID it does not know (Suid(999) in the tests).
            if (attributeFile.Contents == null)
                return null;

            var obj = AttributeObjectLoaderBase.LoadObjectFromAttributeFile(attributeFile, out var failure);
            if (obj == null)
            {
                // A record that cannot be read is logged and gives null; no failure object is
                // returned.
                Log.Error(Log.Channel.AttributeDatabase, failure.Message);
                return null;
            }

            // Without store the record is only returned: each such call builds a new instance, and
            // GetObject keeps giving null for it.
            if (store)
            {
                mObjectsBySuid[obj.ID] = obj;
                mObjectsByName[obj.Name] = obj;
            }
            // Links go through this database's indexes, so Sleepy's Weapon gets the very Gun
            // instance that is already loaded.
            AttributeDatabaseUtility.ResolveReferencesForObject(this, obj);
            (obj as IPostProcessed)?.OnLoad(this);
            return obj;
        }

        public IEnumerable<ObjectBase> GetAll() => GetAllStableOrder();

        public IEnumerable<ObjectBase> GetAll(Type ofType, bool includeInheritedTypes = false) => GetAllStableOrder(ofType, includeInheritedTypes);

        public IEnumerable<T> GetAll<T>(bool includeInheritedTypes = false) where T : ObjectBase => GetAllStableOrder<T>(includeInheritedTypes);

        public IEnumerable<ObjectBase> GetAllStableOrder() => GetAllStableOrder(typeof(ObjectBase), true);

        /// <summary>
        /// Records of exactly that type, sorted by id; with inherited types, grouped by type name.
        /// </summary>
        public IEnumerable<ObjectBase> GetAllStableOrder(Type ofType, bool includeInheritedTypes = false)
        {
            // Each type in mTypes that ofType accepts adds its own exact-type list, in type-name
            // order: for PoolAttributesBase this gives CompositePoolAttributes (3), then
            // PoolAttributes (1, 2).
            if (includeInheritedTypes)
                return mTypes.Where(ofType.IsAssignableFrom).SelectMany(type => GetAllStableOrder(type, false));
            // A type with no records of its own, such as a base class, gives an empty sequence,
            // never null.
            return mObjectsByType.TryGetValue(ofType, out var objects) ? objects : EmptyArray<ObjectBase>.Empty;
        }

        public IEnumerable<T> GetAllStableOrder<T>(bool includeInheritedTypes = false) where T : ObjectBase
            => GetAllStableOrder(typeof(T), includeInheritedTypes).Cast<T>();

        public ObjectBase GetObject(Suid objID) => mObjectsBySuid.TryGetValue(objID, out var obj) ? obj : null;

        public ObjectBase GetObject(string name) => mObjectsByName.TryGetValue(name, out var obj) ? obj : null;

        /// <summary>
        /// Null both when nothing has that ID and when the record is not a T.
        /// </summary>
        public T GetObject<T>(Suid objID) where T : ObjectBase => GetObject(objID) as T;

        public T GetObject<T>(string name) where T : ObjectBase => GetObject(name) as T;
    }
}
