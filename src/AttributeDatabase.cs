using Carbon.Core;
using Carbon.Core.Diagnostics;
using Carbon.Localization;
using Carbon.Localization.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using LitJson;
using Carbon.Core.Extensions;
using Carbon.Core.Resource;
using System.Linq;
using Carbon.Core.Async;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Debug = Carbon.Core.Debug;

namespace Carbon.Attributes
{
	/// <summary>
	/// Abstract store of ObjectBase instances keyed by Suid and by exact runtime type. Subclasses
	/// supply the file list and root path. The per-type lists must be registered through AddType
	/// before loading, because AddObject indexes mLoadedObjectsByType without a check.
	/// </summary>
	public abstract class AttributeDatabase : IAttributeDatabase
	{
		private const int kMinimumCustomFileNameDepth = 2;
		private static readonly int kMaxWorkerThreads;
		private static readonly Type kReferenceType;

		/// <summary>
		/// 512 * 1024 * 1024 = 536,870,912 bytes, so 512 MiB.
		/// </summary>
		protected const int kMaxAttributeSize = 512 * 1024 * 1024;

		protected readonly HashSet<Type> mTypes = new HashSet<Type>();
		protected readonly Dictionary<Type, List<ObjectBase>> mLoadedObjectsByType =
			new Dictionary<Type, List<ObjectBase>>();
		protected readonly Dictionary<Suid, ObjectBase> mLoadedObjects =
			new Dictionary<Suid, ObjectBase>();
		/// <summary>
		/// Written both by the consumer task during loading and by AddObject. Worker threads only
		/// read it, inside reference callbacks.
		/// </summary>
		protected Dictionary<Suid, Path<AttributePathSystem>> mSuidToDirectory =
			new Dictionary<Suid, Path<AttributePathSystem>>();

		private readonly IEnumerable<IDatabasePostProcessor> mDatabasePostProcessors;

		private Assembly[] mLoadedAssemblies;
		private readonly AttributeSerializer mSerializer = new AttributeSerializer();

		private static readonly Comparison<ObjectBase> kNameComparer;
		private static readonly Predicate<Type> sIsAttributePred;

		public AttributeSerializer Serializer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return mSerializer; }
		}

		public IEnumerable<Type> Types
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mTypes;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<Exception> AddTypesFromAllLoadedAssemblies()
		{
			if ( mLoadedAssemblies == null )
			{
				mLoadedAssemblies = AppDomain.CurrentDomain.GetAllLoadedAssemblies();
			}

			var source =
				from a in mLoadedAssemblies
				from e in AddTypes(a)
				select e;

			return source;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<Exception> AddTypes(Assembly assembly)
		{
			if ( assembly.SafeIsDynamic() )
			{
				yield break;
			}

			var types = assembly.ListAllTypesOrGetError(out var exception);

			if ( types == null )
			{
				yield return exception;
				yield break;
			}

			foreach ( var t in Array.FindAll(types, sIsAttributePred) )
			{
				var nonCachable =
					from attrib in t.ListAttributesOrEmpty<NonCachableTypeAttribute>(inherit: true)
					where attrib.WarnWhenAttributed
					select attrib;

				foreach ( var attribute in nonCachable )
				{
					var warning = new DataTypeWarning
					(
						t,
						t + " can be saved as an atrribute but it's lifetime cannot be managed by Attribute Database "
					);

					yield return warning;
				}

				// The null is yielded before AddType runs, so a caller that stops enumerating here
				// leaves this type unregistered.
				yield return null;

				// Dictionary.Add throws on a type that is already registered, so calling AddTypes
				// twice for the same assembly fails.
				AddType(t);
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddType(Type type)
		{
			mTypes.Add(type);
			mLoadedObjectsByType.Add(type, new List<ObjectBase>());
		}


		/// <summary>
		/// Returns a list of attributes that failed to load - will return an empty list if none were found.
		/// NOTE, also updates the missing object reference cache for this database if any bad references were found.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ICollection<AttributeLoadFailure> LoadObjects(Boolean postprocessAttributes)
		{
			var loadFailures = new List<AttributeLoadFailure>();

			ParallelLoadAllObjects(loadFailures);  // <-- The real "load from archive" step
			// Expects an object with Suid.kZeroSuid to have been loaded; the indexer throws
			// KeyNotFoundException otherwise.
			ResolveReferences(loadFailures);

			SimpleLog.Log
			(
				$"Attempted to load {mLoadedObjects.Count} attributes. " +
				$"{loadFailures.Count} objects failed to load."
			);

			if ( postprocessAttributes )
			{
				//standard post processes
				DoPostProcessedOnLoad();

				//post processes that are registered by other managers / systems
				DoDatabasePostProcessors();
			}

			return loadFailures;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ParallelLoadAllObjects(List<AttributeLoadFailure> loadFailures)
		{
			var objectBaseType = typeof(ObjectBase);
			var concurrentLoadFailures = new ConcurrentBag<AttributeLoadFailure>();

			// Bounded to kMaxWorkerThreads items, so workers block in Add when the consumer falls
			// behind.
			var workerOutput = new BlockingCollection<AttributeLoadWorkItem>
			(
				new ConcurrentQueue<AttributeLoadWorkItem>(),
				kMaxWorkerThreads
			);

			// NOTE, !!IMPORTANT!!  This Method call, and all of the following methods it calls are being run on
			// Multiple Worker Threads!  Be extremely careful to ensure ALL method calls are 100% thread safe

			void LoadAndDeserializeAttribute(AttributeFile item)
			{
				try
				{
					//found an attribute - let's start deserializing it!
					// (deserialization is the most expensive operation here, so these
					// individual work items are done asynchrononously on worker threads)

					if ( item.Contents == null )
					{
						// No preloaded contents: read this file's own asset from Resources, by its
						// path without the extension. A missing asset throws below, and that ends
						// up as a load failure.
						var contents = Resources.Load(System.IO.Path.ChangeExtension(item.RelativePath
							.ToString(), null),
							typeof(TextAsset)) as TextAsset;

						item.Contents = new StreamReader(new MemoryStream(contents.bytes));
					}

					var loadedObject = mSerializer.Deserialize
					(
						item.Contents,
						item.RelativePath.ToString(),
						objectBaseType
					) as ObjectBase;

					// An empty input deserializes to null without an exception. It is still queued
					// so that one item flows through per file, and the consumer skips it.
					if ( loadedObject == null )
					{
						workerOutput.Add
						(
							new AttributeLoadWorkItem
							{
								Directory = item.RelativePath.GetAllButLast(),
								LoadedAttribute = null
							}
						);

						return;
					}

					//set the name on the attribute if it's unset (based on directory structure)
					if ( String.IsNullOrEmpty(loadedObject.Name) )
					{
						// Example: with a RelativePath of "Weapons/Sword/data.json", the Name
						// becomes "data".
						loadedObject.Name = item.RelativePath.GetFileName();
					}

					loadedObject.mResources = new ReferenceFinder() { m = this, root = loadedObject };
					loadedObject.mResources.mCallback = delegate (EditableValue value, Type type, object obj)
					{
						if ( !typeof(Reference).IsAssignableFrom(type) )
							return false;

						Reference _ref = (Reference)obj;
						if ( _ref == null || _ref.GetReferenceType() == Reference.kNonExistent ) // empty reference
							return false;

						// Non-Recursive Search strategy:
					    //	 if the reference exists in the database, we're done.
					    //	 if the reference doesn't exist, it must be added to our 'missing refs'
					    //	   cache. These can be fixed later once all objects are loaded.

						if ( this.mSuidToDirectory.ContainsKey(_ref.ReferenceID) ) // if it exists in the db
							return false; // ignore it

						// else: add to missing refs
						loadedObject.mResources.missingReferences.Add(_ref);

						// whether or not this we consider it an error that we was unable to find this reference
						// doesn't matter at this stage. Only hard fails that are detected while resolving references will
						// result in any actual data removal - all other types of data corruption at this stage will get fixed
						// during the editor's 'Fix Data Corruption' step after missing object references have been gathered.
						// Still, let's log everything that we find now - this is all just information that
						// the editor can use if and when it wants.
						return false;
					};

					// Enqueue the loaded object for async storage in it's container object before releasing
					// the thread that was processing this work item:
					workerOutput.Add
					(
						new AttributeLoadWorkItem
						{
							Directory = item.RelativePath.GetAllButLast(),
							LoadedAttribute = loadedObject
						}
					);
				}
				catch ( Exception ex )
				{
					// The exception is recorded and loading of the other files goes on. The failed
					// file is not added to the database.
					concurrentLoadFailures.Add
					(
						new AttributeLoadFailure
						{
							File = item.RelativePath,
							Exception = ex
						}
					);

					// A placeholder item; the consumer drops it because Directory is null.
					workerOutput.Add
					(
						new AttributeLoadWorkItem
						{
							Directory = null,
							LoadedAttribute = null
						}
					);
				}
			}

			var consumingTask = Task.Factory.StartNew
			(
				delegate
				{
					Exception duplicateError = null;

					foreach ( var item in workerOutput.GetConsumingEnumerable() )
					{
						if ( item.LoadedAttribute == null || item.Directory == null )
						{
							continue;
						}

						var id = item.LoadedAttribute.ID;

						// A duplicate ID is kept and the queue is drained, so that no worker stays
						// blocked in Add; it is thrown once every item is taken, surfaces from
						// consumingTask.Wait() as an AggregateException and aborts the whole load.
						if ( mSuidToDirectory.ContainsKey(id) )
						{
							duplicateError = duplicateError ?? new Exception
							(
								$"Attempted to add attribute {item.LoadedAttribute.Name} (id {id}) " +
								$"multiple times to an attribute directory"
							);
							continue;
						}

						mSuidToDirectory.Add(id, item.Directory);

						AddObject(item.LoadedAttribute, item.Directory, true);
					}

					if ( duplicateError != null )
					{
						throw duplicateError;
					}
				}
			);

			Parallel.ForEach
			(
				ListAllAttributeFiles(),
				new ParallelOptions
				{
					MaxDegreeOfParallelism = Math.Max(1, kMaxWorkerThreads),
					TaskScheduler = TaskScheduler.Current
				},
				LoadAndDeserializeAttribute
			);

			// Must follow Parallel.ForEach so that every worker's Add has completed. Without it,
			// GetConsumingEnumerable never ends and Wait hangs.
			workerOutput.CompleteAdding();

			consumingTask.Wait();

			if ( !concurrentLoadFailures.IsEmpty )
			{
				loadFailures.AddRange(concurrentLoadFailures);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResolveReferences(List<AttributeLoadFailure> failures)
		{
			var concurrentFailures = new ConcurrentBag<AttributeLoadFailure>();
			// Only the root object's references go into this list, and it is not returned.
			var missingRefsCache = new List<Suid>(24);

			void PostProcessOnLoaded(ObjectBase obj)
			{
				obj.OnLoaded(this);

				// Second pass over the refs found during load. Any that are still absent after
				// every file has loaded become ObjectBaseMissingSuidLoadFailure entries.
				foreach ( var reference in obj.mResources.missingReferences )
				{
					if ( !mSuidToDirectory.ContainsKey(reference.ReferenceID) )
					{
						// We're in a parallel thread right now, add the failure to a concurrent bag for later verification in the main thread
						concurrentFailures.Add
						(
							new ObjectBaseMissingSuidLoadFailure
							{
								BadSuid = reference.ReferenceID,
								DirtyPropertyName = reference.Name,
								ContainingObject = obj
							}
						);
					}
				}
			}

			// find all references, store the ones that are missing so they can be picked
			// up by an editor tasked with fixing data corruption
			ResolveReferencesForObject(mLoadedObjects[Suid.kZeroSuid], missingRefsCache);

			// Generate remainder of collections useful to the data corruption editor:	
			Parallel.ForEach
			(
				mLoadedObjectsByType,
				delegate (KeyValuePair<Type, List<ObjectBase>> kvp)
				{
					// Any attribute which hasn't called post process get it now:
					Parallel.ForEach
					(
						kvp.
							Value.
							Where(attrib => !attrib.mAlreadyPostProcessed),
						PostProcessOnLoaded
					);
				}
			);

			if ( !concurrentFailures.IsEmpty )
			{
				failures.AddRange(concurrentFailures);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void ResolveReferencesForObject(ObjectBase root, List<Suid> missingRefs = null)
		{
			if ( root.mResources == null )
			{
				root.mResources = new ReferenceFinder() { m = this, root = root };
			}

			root.mResources.missingReferences.Clear();

			root.mResources.mCallback = delegate (EditableValue value, Type type, Object obj)
			{
				if ( !typeof(Reference).IsAssignableFrom(type) ) return false;

				Reference _ref = (Reference)obj;
				if ( _ref == null || _ref.GetReferenceType() == Reference.kNonExistent ) // empty reference
					return false;

				if ( missingRefs != null )
				{
					// Non-Recursive Search strategy:
					//	 if the reference exists in the database, we're done.
					//	 if the reference doesn't exist, it must be added to our 'missing refs'
					//	   cache. These can be fixed later once all objects are loaded.

					if ( this.mSuidToDirectory.ContainsKey(_ref.ReferenceID) ) // if it exists in the db
						return false; // ignore it

					missingRefs.Add(_ref.ReferenceID);
				}

				// whether or not this we consider it an error that we was unable to find this reference
				// doesn't matter at this stage. Only hard fails that are detected while resolving references will
				// result in any actual data removal - all other types of data corruption at this stage will get fixed
				// during the editor's 'Fix Data Corruption' step after missing object references have been gathered.
				// Still, let's log everything that we find now - this is all just information that
				// the editor can use if and when it wants.
				return false;
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DoPostProcessedOnLoad()
		{
			//prefer Parallel for this one
			Parallel.ForEach
			(
				mLoadedObjectsByType,
				delegate (KeyValuePair<Type, List<ObjectBase>> kvp)
				{
					List<ObjectBase> attribsForType = kvp.Value;
					Type type = kvp.Key;

					// Checks the exact registered type; a subclass of a post-processed type has
					// its own list and gets its own check.
					if ( typeof(IPostProcessOnLoaded).IsAssignableFrom(type) )
					{
						Parallel.ForEach
						(
							attribsForType.Cast<IPostProcessOnLoaded>(),
							delegate (IPostProcessOnLoaded obj)
							{
								obj.PostProcessOnLoaded(this);

								if ( obj is ObjectBase objBase )
								{
									objBase.mAlreadyPostProcessed = true;
								}
							}
						);
					}
				}
			);

			//cannot do these in parallel
			foreach ( var obj in mLoadedObjects.Values )
			{
				if ( obj.mAlreadyPostProcessed )
					continue;

				if ( obj is IPostProcessOnLoaded postProcessOnLoadedObj )
				{
					postProcessOnLoadedObj.PostProcessOnLoaded(this);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DoDatabasePostProcessors()
		{
			//cannot do these in parallel
			foreach ( var postProcessor in mDatabasePostProcessors )
			{
				postProcessor.Process(this);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<ObjectBase> GetAll()
		{
			return mLoadedObjects.Values;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<ObjectBase> GetAllStableOrder()
		{
			return
				from o in mLoadedObjects
				orderby o.Value.ID.UID
				select o.Value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<ObjectBase> GetAll(Type ofType, Boolean includeInheritedTypes = false)
		{
			if ( includeInheritedTypes )
			{
				return
					from kvp in mLoadedObjectsByType
					where ofType.IsAssignableFrom(kvp.Key)
					from o in kvp.Value
					select o;
			}
			else
			{
				// Throws KeyNotFoundException when the type was never registered through AddType.
				return mLoadedObjectsByType[ofType];
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<ObjectBase> GetAllStableOrder
		(
			Type ofType,
			Boolean includeInheritedTypes = false
		)
		{
			return
				from o in GetAll(ofType, includeInheritedTypes)
				orderby o.Name
				select o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<T> GetAll<T>(Boolean includeInheritedTypes = false) where T : ObjectBase
		{
			if ( includeInheritedTypes )
			{
				foreach ( var type in mTypes )
				{
					if ( typeof(T).IsAssignableFrom(type) )
					{
						foreach ( var attrib in mLoadedObjectsByType[type] )
						{
							yield return attrib as T;
						}
					}
				}
			}
			else
			{
				foreach ( var attrib in mLoadedObjectsByType[typeof(T)] )
				{
					yield return attrib as T;
				}
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerable<T> GetAllStableOrder<T>(Boolean includeInheritedTypes = false) where T : ObjectBase
		{
			return
				from o in GetAll<T>(includeInheritedTypes)
				orderby o.Name
				select o;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public ObjectBase GetObject(Suid objID)
		{
			if ( mLoadedObjects.TryGetValue(objID, out var obj) )
			{
				return obj;
			}

			// An unknown ID returns the zero-Suid object instead of null, and throws if that
			// object is not loaded.
			return mLoadedObjects[Suid.kZeroSuid];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ObjectBase GetObject(string name)
		{
			// Searches types in Dictionary order, so when names are duplicated across types the
			// result is not defined.
			foreach ( var kvp in mLoadedObjectsByType )
			{
				var _return =
					from o in kvp.Value
					where o.Name == name
					select o;

				var first = _return.FirstOrDefault();

				if ( first == null )
				{
					continue;
				}

				return first;
			}
				
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public T GetObject<T>(Suid objID) where T : ObjectBase
		{
			return GetObject(objID) as T;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public T GetObject<T>(string name) where T : ObjectBase
		{
			// Exact-type match first. If the type is registered, derived types are not searched
			// even when no name matches.
			if ( mLoadedObjectsByType.TryGetValue(typeof(T), out List<ObjectBase> vals) )
			{
				int i = vals.FindIndex(x => x.Name == name);
				return ( i != -1 ) ? ( vals[i] as T ) : null;
			}

			var _return =
				from kvp in mLoadedObjectsByType
				where typeof(T).IsAssignableFrom(kvp.Key)
				from o in kvp.Value
				where o.Name == name
				select o;

			var first = _return.FirstOrDefault();

			return first as T;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Path<AttributePathSystem> GetObjectPath(ObjectBase obj)
		{
			// A linear scan over the dictionary. First() throws when the object has no recorded
			// directory.
			var path =
				from kvp in mSuidToDirectory
				where kvp.Key == obj.ID
				select kvp.Value;

			return path.First().Combine(new Path<AttributePathSystem>(obj.Name + ".json"));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Path<AttributePathSystem> GetObjectDirectory(ObjectBase obj)
		{
			var path =
				from kvp in mSuidToDirectory
				where kvp.Key == obj.ID
				select kvp.Value;

			return path.First();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddObject
		(
			ObjectBase obj,
			Path<AttributePathSystem> objectDirectory,
			Boolean referencesAlreadyResolved = false
		)
		{
			mLoadedObjectsByType[obj.GetType()].Add(obj);
			// Throws on a duplicate ID before references are resolved; the object has already been
			// added to the per-type list by then.
			mLoadedObjects.Add(obj.ID, obj);
			// The indexer overwrites the entry here, unlike the consumer, which checks for
			// duplicates first.
			mSuidToDirectory[obj.ID] = objectDirectory;

			if ( !referencesAlreadyResolved )
			{
				ResolveReferencesForObject(obj);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UnloadObject(ObjectBase obj)
		{
			if ( !mLoadedObjects.TryGetValue(obj.ID, out ObjectBase val) )
			{
				return;
			}

			mLoadedObjectsByType[val.GetType()].Remove(val);
			// mSuidToDirectory keeps the entry, so the object's ID still counts as existing for
			// reference checks.
			mLoadedObjects.Remove(val.ID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UnloadAllObjects()
		{
			foreach ( var kvp in mLoadedObjectsByType )
			{
				kvp.Value.Clear();
			}

			mLoadedObjects.Clear();
			// Without this a later LoadObjects takes every reloaded ID for a duplicate.
			mSuidToDirectory.Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UnloadObjectsOfType(Type objType)
		{
			if ( !mLoadedObjectsByType.TryGetValue(objType, out List<ObjectBase> val) )
			{
				return;
			}

			foreach ( var obj in val )
			{
				mLoadedObjects.Remove(obj.ID);
			}

			val.Clear();
		}

		protected abstract IEnumerable<AttributeFile> ListAllAttributeFiles();
		public abstract Path<HostPathSystem> RootPath { get; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static AttributeDatabase()
		{
			// Also caps the bounded queue and the load parallelism; Math.Max keeps the parallelism
			// at 1 or more.
			kMaxWorkerThreads = Environment.ProcessorCount;
			kReferenceType = typeof(Reference);
			kNameComparer = (a, b) => String.CompareOrdinal(a.Name, b.Name);
			sIsAttributePred = type => TypeHelper.sIsAttributed(type);
		}

		protected struct AttributeFile
		{
			public Path<AttributePathSystem> RelativePath;
			/// <summary>
			/// Null means the worker loads the asset from Resources.
			/// </summary>
			public TextReader Contents;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public AttributeFile(Path<AttributePathSystem> relativePath, TextReader contents)
			{
				RelativePath = relativePath;
				Contents = contents;
			}
		}

		private struct AttributeLoadWorkItem
		{
			public Path<AttributePathSystem> Directory;
			public ObjectBase LoadedAttribute;
		}
	}
}
