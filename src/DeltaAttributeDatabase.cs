using Carbon.Core.Collections;
using Carbon.Core.Collections.Extensions;
using Carbon.Core.Reflection;
using Carbon.Core.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Carbon.Core;

namespace Carbon.Attributes
{
    /// <summary>
    /// Layers delta objects over clones of a base database. Objects are reached by Suid, by name
    /// and by exact type, and these three indexes must stay in step when objects are added or
    /// unloaded.
    /// </summary>
    public class DeltaAttributeDatabase : IAttributeDatabase, IAttributeProvider, ISetUp, IUse<IDatabasePostProcessorProvider> {
        private readonly Dictionary<Type, ObjectBase[]> mObjectsByType = new Dictionary<Type, ObjectBase[]>();
        private readonly Dictionary<string, ObjectBase> mObjectsByName = new Dictionary<string, ObjectBase>(AttributePathSystem.Default.Comparer);
        private readonly HashSet<Type> mCustomLiterals = new HashSet<Type>();
        private Type[] mTypes;
        private Dictionary<Suid, ObjectBase> mObjectsBySuid;
        private bool mIsLoaded = false;
        private Stack<List<object>> mListPool = null;

        private IAttributeDatabase mAutoBaseAttributeDB;
        private IEnumerable<IAttributeObjectLoader> mAutoDeltaLoaders;
        private bool mAutoDoOnLoad;
        private IDatabasePostProcessorProvider mAutoPostProcessorProvider;

        public AttributeSerializer Serializer { get; } = new AttributeSerializer();

        #region IAttributeDatabase Members
        ///
        /// <inheritdoc />
        ///
        public bool IsLazyType(Type type)
        {
            return mAutoBaseAttributeDB.IsLazyType(type);
        }

        ///
        /// <inheritdoc />
        ///
        public ObjectBase LazyLoadObject(Suid objID, bool store)
        {
            // First check my own asset sources
            ObjectBase result = LazyLoadObject(objID);

            // If not found, then fallback to the base asset source. Calling this indirectly
            // from this class so Delta attributes can find things.
            if (result == null)
                result = mAutoBaseAttributeDB.LazyLoadObject(objID, false);

            // Neither the deltas nor the base hold it.
            if (result == null)
                return null;

            // The list pool is only valid between InitListPool and ClearListPool, because
            // CloneAttributeOwnedList pops from it. If the clone throws, the pool is left
            // allocated.
            InitListPool();
            // This clone keeps runtime edits off the object that is shared with the base or delta
            // cache.
            var clone = CloneAttributeObject(result);
            ClearListPool();

            // When store is false, the clone is returned without being indexed, so later lookups
            // will not find it.
            if (store) {
                mObjectsBySuid[clone.ID] = clone;
                mObjectsByName[clone.Name] = clone;
                AttributeDatabaseHelper.AddToTypeIndex(mObjectsByType, clone);
            }
            // References are resolved after the object is indexed, so a reference that points back
            // to the object itself can be found.
            AttributeDatabaseUtility.ResolveReferencesForObject(this, clone, null);

            IPostProcessed asPostProcessed = clone as IPostProcessed;
            try {
                asPostProcessed?.OnLoad(this);
            } catch (Exception e) {
                Log.Error(Log.Channel.AttributeDatabase, "[VS] Exception while post processing {0}: {1}", clone, e);
                // A stored object that failed OnLoad is unloaded, as a failed delta read is.
                if (store)
                    UnloadObject(clone);
                return null;
            }

            return clone;
        }

        // Does not clone to allow returning as much as possible. Doing this clone is not free, expensive.
        // Only call when needing a writable version of the object
        private ObjectBase LazyLoadObject(Suid objID) {
            // Check objects loaded within my databases first
            ObjectBase item = GetObject(objID);
            // A loaded object is returned directly and not cloned, so callers of this overload
            // share the indexed instance.
            if (item != null)
                return item;

            AttributeFile attributeFile = new AttributeFile();

            // Look for the config that matches the atom being ignored, only merge object changes from this config atom
            foreach (IAttributeObjectLoader loader in mAutoDeltaLoaders) {
                attributeFile = loader.OpenAttributeFileForReading(objID);

                if (attributeFile.Contents != null) {
                    break;
                }
            }

            if (attributeFile.Contents == null) {
                Log.Error(Log.Channel.AttributeDatabase, "[VS] Unable to open Attribute ID={0} for reading!", objID);
                return null;
            }

            using (attributeFile.Contents)
            {
                Exception parseError;
                if (AttributeSerializer.TryDeserialize(attributeFile.Contents, out item, out parseError))
                {
                    item.Name = attributeFile.RelativePath.GetFileName();
                    item.Directory = attributeFile.RelativePath.GetDirectory();
                }
                else
                {
                    Log.Error(Log.Channel.AttributeDatabase, "[VS] Could not parse attribute file {0}: {1}", attributeFile.RelativePath, parseError);
                    return null;
                }

                // The object is indexed before OnLoad, so OnLoad can look itself up. A duplicate
                // ID is logged and not indexed, but the parsed item is still post-processed and
                // returned.
                AddObject(item);

                var asPostProcessed = item as IPostProcessed;

                try
                {
                    asPostProcessed?.OnLoad(this);
                }
                catch (Exception e) {
                    Log.Error(Log.Channel.AttributeDatabase, "[VS] Exception while post processing {0}: {1}", item, e);
                    // Unloading after a failed OnLoad swaps in a fresh clone of the base version,
                    // if one exists, so the broken object does not remain visible.
                    UnloadObject(item);
                    return null;
                }

                return item;
            }
        }

        /// <summary>
        /// Adds this object to the database and resolves all of its references.
        /// Note: It is not necessary to flush references after adding all objects. All remaining references are resolved at the end of the merge database load.
        /// </summary>
        /// <param name="obj">The object to be added to the database</param>
        public void AddObject(ObjectBase obj, bool referencesAlreadyResolved = false)
        {
            // The first object added for an ID wins; later duplicates are rejected instead of
            // overwriting it. A name already held keeps its object, as in BuildNameIndex.
            if (!mObjectsBySuid.ContainsKey(obj.ID)) {
                mObjectsBySuid.Add(obj.ID, obj);
                if (!mObjectsByName.ContainsKey(obj.Name))
                    mObjectsByName.Add(obj.Name, obj);
                AttributeDatabaseHelper.AddToTypeIndex(mObjectsByType, obj);
            } else {
                Log.Error(this, Log.Channel.AttributeDatabase, "Object {0} has duplicate ID {1} with {2}!", obj.Name, obj.ID, mObjectsBySuid[obj.ID].Name);
                return;
            }

            if (!referencesAlreadyResolved)
                AttributeDatabaseUtility.ResolveReferencesForObject(this, obj, null);
        }

        ///
        /// <inheritdoc />
        ///
        public void InitListPool()
        {
	        mListPool = new Stack<List<object>>();
        }

        ///
        /// <inheritdoc />
        ///
        public void ClearListPool()
        {
	        mListPool.Clear();
	        mListPool = null;
        }
        #endregion

        #region ObjectDatabase members
        ///
        /// <inheritdoc />
        ///
        public IEnumerable<Type> Types { get { return mTypes; } }

        #endregion

        /// <summary>
        /// Add additional literals as custom value types which will automatically be cloned when
        /// this database is used to create an attribute instance. This prevents the original
        /// attribute instances from being accidentally modified during a run of the game.
        /// </summary>
        /// <param name="literalType">The type of value type to by copied.</param>
        public void AddCustomLiteral(Type literalType) {
            // Types that already copy by value are skipped, so the set holds only extra literal
            // types.
            if (IsCopyableType(literalType)) return; // no need to add copyable type
            mCustomLiterals.Add(literalType);
        }

        /// <summary>
        /// Setup this database to automatically load after all services have been registered.
        /// </summary>
        public void SetupAutoLoad(IAttributeDatabase baseAttributes, IEnumerable<IAttributeObjectLoader> deltaLoaders, bool doOnLoad) {
            mAutoBaseAttributeDB = baseAttributes;
            mAutoDeltaLoaders = deltaLoaders;
            mAutoDoOnLoad = doOnLoad;
        }

        #region ISetUp Members
        /// <inheritdoc />
        void ISetUp.SetUp() {
            foreach (var failure in Load())
                Log.Error(this, Log.Channel.AttributeDatabase, "{0} ({1}): {2}", failure.Path, failure.ID, failure.Message);
        }

        /// <inheritdoc />
        void ISetUp.TearDown() {
            mTypes = null;
            mObjectsBySuid = null;
            mObjectsByType.Clear();
            mObjectsByName.Clear();
        }
        #endregion

        #region IUse<IDatabasePostProcessorProvider> Members
        /// <inheritdoc />
        void IUse<IDatabasePostProcessorProvider>.Bind(IDatabasePostProcessorProvider service) {
            mAutoPostProcessorProvider = service;
        }

        /// <inheritdoc />
        void IUse<IDatabasePostProcessorProvider>.Unbind(IDatabasePostProcessorProvider service) {
            mAutoPostProcessorProvider = null;
        }
        #endregion

        /// <summary>
        /// Loads the database from specified sources and returns failures if any are encountered.
        /// </summary>
        public ICollection<AttributeLoadFailure> Load()
        {
            // Load runs only once; later calls return an empty failure list, even if the first
            // load failed.
            if (mIsLoaded)
                return new List<AttributeLoadFailure>();
            mIsLoaded = true;

            return LoadObjectDeltas(mAutoBaseAttributeDB, mAutoDeltaLoaders, mAutoDoOnLoad, mAutoPostProcessorProvider?.PostProcessors);
        }

        /// <summary>
        /// Load the combination of multiple delta sources that may override a shared base source.
        /// </summary>
        /// <param name="baseAttributes">The base attribute asset source that deltas can modify by ID.</param>
        /// <param name="deltaLoaders">A collection of loaders for delta attribute assets to apply on top of base attributes.</param>
        /// <param name="doOnLoad">
        /// If true, finds all <see cref="IPostProcessed">post processed</see> attributes and
        /// calls their <see cref="IPostProcessed.OnLoad">OnLoad</see> function to let them
        /// build up their post processed state. An exception thrown here will remove the
        /// attribute from the database and be added to the load failures list.
        /// </param>
        /// <param name="databasePostProcessors">
        /// The custom post processors to run on the cloned object database before references are resolved.
        /// Only used if <paramref name="doOnLoad"/> is true.
        /// </param>
        public ICollection<AttributeLoadFailure> LoadObjectDeltas(IAttributeDatabase baseAttributes, IEnumerable<IAttributeObjectLoader> deltaLoaders, bool doOnLoad, IEnumerable<IDatabasePostProcessor> databasePostProcessors = null)
        {
            var failures = new List<AttributeLoadFailure>();
            // Lazy lookups and unloading go to the same base and deltas.
            mAutoBaseAttributeDB = baseAttributes;
            mAutoDeltaLoaders = deltaLoaders;

            // Types are merged first because GetAllIncludingInherited walks mTypes.
            mTypes = MergeTypes(baseAttributes, deltaLoaders);

            try
            {
                mObjectsBySuid = MergeObjects(baseAttributes, deltaLoaders, failures);
            }
            catch (Exception e)
            {
                Log.Exception(Log.Channel.AttributeDatabase, e);
                // If merging throws, the method stops here. The type and name indexes are not
                // built, and mObjectsBySuid keeps its previous value.
                failures.Add(new AttributeLoadInternalFailure(AttributePath.Empty, Suid.Empty, null, e.ToString(), e));
                return failures;
            }

            // The indexes must be built before references are resolved, since resolution looks
            // objects up through this database.
            AttributeDatabaseHelper.BuildTypeIndex(mObjectsBySuid, mObjectsByType);
            BuildNameIndex();
            failures.AddRange(AttributeDatabaseUtility.ResolveReferences(this));

            if (doOnLoad)
            {
                var doOnLoadFailures = AttributeDatabaseUtility.DoPostProcessedOnLoad(this);
                failures.AddRange(doOnLoadFailures);

                // Delete all bad ones that failed
                foreach (var failure in doOnLoadFailures)
                    UnloadObject(failure.Obj);

                // Database post processors run last, after bad objects have been unloaded.
                AttributeDatabaseUtility.DoDatabasePostProcessors(this, databasePostProcessors ?? EmptyArray<IDatabasePostProcessor>.Empty);
            }

            return failures;
        }

        private void BuildNameIndex() {
            foreach (var kvp in mObjectsBySuid) {
                ObjectBase item = kvp.Value;

                // With duplicate names, whichever object the dictionary enumerates first keeps the
                // name, so the result depends on enumeration order.
                if (!mObjectsByName.ContainsKey(item.Name)) {
                    mObjectsByName.Add(item.Name, item);
                }

            }

        }

        /// <summary>
        /// Forcibly adjust the index so the object no longer appears in the database, only the main database's original version will be found.
        /// </summary>
        /// <param name="obj"></param>
        public void UnloadObject(ObjectBase obj) {
            var fromParent = mAutoBaseAttributeDB.GetObject(obj.ID);

            if (fromParent == null) {
                mObjectsBySuid.Remove(obj.ID);
                mObjectsByName.Remove(obj.Name);
            }
            else {
                // without references resolved make a new local copy to be the basis of the remaining delta contents
                InitListPool();
                var cloned = CloneAttributeObject(fromParent);
                ClearListPool();

                mObjectsBySuid[obj.ID] = cloned;
                mObjectsByName.Remove(obj.Name);
                // Another object that already holds the clone's name keeps it.
                if (!mObjectsByName.ContainsKey(cloned.Name))
                    mObjectsByName.Add(cloned.Name, cloned);
            }

            //remove from type index
            Type type = obj.GetType();
            ObjectBase[] objOfTypeArray;
            if (mObjectsByType.TryGetValue(type, out objOfTypeArray))
                mObjectsByType[type] = objOfTypeArray.Where(x => x.ID != obj.ID).ToArray();
            // the base version's clone takes its place
            if (fromParent != null)
                AttributeDatabaseHelper.AddToTypeIndex(mObjectsByType, mObjectsBySuid[obj.ID]);
        }

        #region private bits
        private Type[] MergeTypes(IAttributeDatabase baseAttributes, IEnumerable<IAttributeObjectLoader> deltas)
       {
            HashSet<Type> typeCollection = new HashSet<Type>();

            // Get the base attributes using the attribute database interface.
            foreach (var type in baseAttributes.Types)
            {
                typeCollection.Add(type);
            }

            // Get the types from all of the deltas by enumerating all candidate objects from each loader.
            foreach (var delta in deltas)
            {
                foreach (var type in delta.Types)
                {
                    typeCollection.Add(type);
                }
            }

            // Presort by type name to get guaranteed stable, platform indendepdent ordering.
            Type[] result = typeCollection.ToArray();
            // Names are compared with CompareTo, which is culture-sensitive. Types with the same
            // Name in different namespaces have no defined order between them.
            Array.Sort(result, (t, u) => t.Name.CompareTo(u.Name));

            return result;
        }

        private Dictionary<Suid, ObjectBase> MergeObjects(IAttributeDatabase baseAttributes, IEnumerable<IAttributeObjectLoader> deltas, List<AttributeLoadFailure> allFailures)
        {
            Dictionary<Suid, ObjectBase> newObjects = new Dictionary<Suid, ObjectBase>();

            // Take the base objects out of the base attributes.
            InitListPool();
            // The newly added items in the loaded database must be clones otherwise any changes to objects at runtime
            // will be stored to disk upon shutdown, even if not explicitly written back to the database.
            foreach (var item in baseAttributes.GetAll())
                newObjects[item.ID] = CloneAttributeObject(item);
            ClearListPool();

            // Take the deltas out of each of the delta sources.
            foreach (var delta in deltas)
            {
                IEnumerable<ObjectBase> loadedDeltas;
                IEnumerable<Suid> deletedObjs;
                var failures = delta.LoadAllObjects(out loadedDeltas, out deletedObjs);
                allFailures.AddRange(failures);

                // Deletions from a delta are applied before its additions, so one delta can delete
                // an ID and add it back. Later deltas override earlier ones for the same ID.
                foreach (var deletedObjID in deletedObjs)
                {
                    newObjects.Remove(deletedObjID);
                }

                foreach (var item in loadedDeltas)
                {
                    // Delta objects are stored as loaded and are not cloned.
                    newObjects[item.ID] = item;
                }
            }
            
            return newObjects;
        }

        private static ConcurrentDictionary<Type, bool> sIsCopyableTypeCache = new ConcurrentDictionary<Type, bool>();
        /// <summary>
        /// A struct counts as copyable only if every editable member, checked recursively, is
        /// copyable. For example, a struct holding a class member is not copyable.
        /// </summary>
        private static Func<Type, bool> sIsCopyableTypeFunc = t => {
            foreach (EditableMemberInfo memberInfo in EditableMemberInfo.GetEditableMembers(t)) {
                // Recurse depth first for composite types.
                if (!IsCopyableType(memberInfo.DeclarationType))
                    return false;
            }

            // A composite type must be a struct, therefore it must be a value type.
            // Therefore all of its members are "initialized" including reference members.
            // e.g. strings are always ref($"") and never ref(null).
            return true;
        };

        public ObjectBase CloneAttributeObject(ObjectBase original) {
            var result = (ObjectBase) CloneAttributeOwnedObject(original);
            // ObjectBase's private fields are not among the copied members.
            result.Name = original.Name;
            result.Directory = original.Directory;
            result._ID = original.ID;
            result.EditorDisplayName = original.EditorDisplayName;
            result.EditorNotes = original.EditorNotes;
            return result;
        }

        private static readonly Type kReferenceType = ReflectionTypeHelpers.GetType<Reference>.kType;

        private static bool IsCopyableType(Type t) {
            if (EditableObjectDepthFirstTraversal.IsDefaultLiteral(t)) return true;
            // Any class other than a default literal needs a deep clone, so its instance is not
            // shared.
            if (t.IsClass) return false;
            return sIsCopyableTypeCache.GetOrAdd(t, sIsCopyableTypeFunc);
        }

        private object CloneAttributeOwnedObject(object original)
        {
            var objectType = original.GetType();
            bool isValueType = !objectType.IsClass;
            // A boxed value type is reused rather than newly created. Because the result is the
            // same box as the original, copyable members are not set again.
            object result = isValueType ? original : Activator.CreateInstance(objectType);

            IEnumerable<EditableMemberInfo> members = EditableMemberInfo.GetEditableMembers(objectType);
            foreach (EditableMemberInfo memberInfo in members) {
                var memberType = memberInfo.DeclarationType;

                // Copyable and custom literal values are assigned directly.
                if (IsCopyableType(memberType) || mCustomLiterals.Contains(memberType)) {
                    if (!isValueType) {
                        memberInfo.SetValue(result, memberInfo.GetValue(original));
                    }
                    continue;
                }

                if (kReferenceType.IsAssignableFrom(memberType)) {
                    Reference clonedReference = Reference.GetEmptyReference(memberType);
                    // Only the ID is copied into a new empty reference of the same type; the
                    // target is resolved again later.
                    clonedReference.ReferenceID = ((Reference)memberInfo.GetValue(original)).ReferenceID;
                    memberInfo.SetValue(result, clonedReference);
                    continue;
                }

                EditableCollectionInfo collection = EditableCollectionInfo.GetEditableCollection(memberInfo.DeclarationType);
                if (collection != null) {
                    // Collection types (multi & optional) all reference count immutable data.
                    // We will always replace these collections so we can rely on :
                    // - Original (if unmodified delta)
                    // - New collection (if modified delta)
                    // - Base config existing collection(after reparenting)
                    // The collections are treated as if they were immutable.

                    var originalValue = memberInfo.GetValue(original);
                    if (originalValue != null) {
                        var value = memberInfo.GetValue(result);
                        // A non-array collection is only filled when the new instance already
                        // created one; arrays are built by SetAllItems.
                        if (value != null || memberType.IsArray) {
                            object clonedValue = CloneAttributeOwnedList(collection, originalValue, value);
                            // The member is assigned only when SetAllItems returned a different
                            // container.
                            if (value != clonedValue) { //pointer comparison
                                memberInfo.SetValue(result, clonedValue);
                            }
                        }
                    } else {
                        if (memberInfo.GetValue(result) != null) {
                            memberInfo.SetValue(result, null);
                        }
                    }
                } else {
                    object value = memberInfo.GetValue(original);
                    object clonedValue = value == null ? null : CloneAttributeOwnedObject(value);
                    memberInfo.SetValue(result, clonedValue);
                }
            }
            return result;
        }

        private object CloneAttributeOwnedList(EditableCollectionInfo collection, object original, object clone) {
            var length = collection.GetCount(original);

            // The starting capacity is at least 16. For example, 40 items gives a new list with
            // capacity 40, and a pooled list with capacity 16 grows to 40.
            List<object> items = mListPool.Count > 0 ? mListPool.Pop() : new List<object>(Math.Max(16, length));

            if(items.Capacity < length)
                items.Capacity = length;

            // Copy items that reference count immutable until assignalling those elements to a replacement attribute container
            for (var i = 0; i < length; i++) {
                var item = collection.GetItem(original, i);
                items.Add(item);
            }

            clone = collection.SetAllItems(clone, items);
            // The list is cleared before being pushed back, so reused lists start empty and do not
            // keep references to old items.
            items.Clear();
            mListPool.Push(items);

            return clone;
        }

        public IEnumerable<ObjectBase> GetAll() {
            return GetAllStableOrder();
        }

        public IEnumerable<ObjectBase> GetAll(Type ofType, bool includeInheritedTypes = false) {
            return GetAllStableOrder(ofType, includeInheritedTypes);
        }

        public IEnumerable<T> GetAll<T>(bool includeInheritedTypes = false) where T : ObjectBase {
            return GetAllStableOrder<T>(includeInheritedTypes);
        }

        public IEnumerable<ObjectBase> GetAllStableOrder() {
            return GetAllStableOrder(ReflectionTypeHelpers.GetType<ObjectBase>.kType, true);
        }

        public IEnumerable<ObjectBase> GetAllStableOrder(Type ofType, bool includeInheritedTypes = false) {
            if (includeInheritedTypes)
                return GetAllIncludingInherited(ofType);

            ObjectBase[] objectsOfTypeArray;
            // The exact type only, in the order of the type index; an unknown type gives an empty
            // result.
            return mObjectsByType.TryGetValue(ofType, out objectsOfTypeArray) 
                ? objectsOfTypeArray 
                : EmptyArray<ObjectBase>.Empty;
        }

        public IEnumerable<T> GetAllStableOrder<T>(bool includeInheritedTypes = false) where T : ObjectBase {
            foreach (var obj in GetAllStableOrder(ReflectionTypeHelpers.GetType<T>.kType, includeInheritedTypes)) {
                yield return (T) obj;
            }
        }

        private IEnumerable<ObjectBase> GetAllIncludingInherited(Type ofType) {
            // Because mTypes is sorted by type name, results come grouped by type in a stable
            // order.
            foreach (var type in mTypes) {
                ObjectBase[] objOfTypeArray;
                if(!ofType.IsAssignableFrom(type))
                    continue;
                if (!mObjectsByType.TryGetValue(type, out objOfTypeArray))
                    continue;
                foreach (var obj in objOfTypeArray)
                    yield return obj;
            }
        }

        public ObjectBase GetObject(string name) {
            ObjectBase item;
            // A name that is not present gives null.
            mObjectsByName.TryGetValue(name, out item);
            return item;
        }

        public ObjectBase GetObject(Suid objID) {
            ObjectBase item;
            mObjectsBySuid.TryGetValue(objID, out item);
            return item;
        }

        public T GetObject<T>(Suid objID) where T : ObjectBase {
            return GetObject(objID) as T;
        }

        public T GetObject<T>(string name) where T : ObjectBase {
            return GetObject(name) as T;
        }
        #endregion
    }
}
