/*
 * Resolves, once per type, an EditableCollectionInfo that can count, read and write the items of
 * an array or list, and wraps a collection-valued EditableValue so its items can be reached one
 * index at a time. GetEditableCollection stores every lookup in concurrent caches, so the
 * reflection and generic instantiation run once per type. EditableCollection reads its collection
 * through its path parent on each GetValue, hands that object to CollectionInfo, and builds
 * per-index item wrappers lazily. Instances are either built straight from a parent or taken from
 * a pool through the parameterless constructor, Initialize and Reset.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Carbon.Attributes
{
	/// <summary>
	/// Contains information regarding a collection.
	/// </summary>
	public abstract class EditableCollectionInfo
	{
		/// <summary>
		/// Top-level cache keyed by the requested type; it also stores null for types that are
		/// neither arrays nor lists, so those misses are not recomputed.
		/// </summary>
		static readonly ConcurrentDictionary<Type, EditableCollectionInfo> sEditableCollectionCache = new ConcurrentDictionary<Type, EditableCollectionInfo>();
		
		static readonly ConcurrentDictionary<Type, EditableCollectionInfo> sArrayEditableCollectionInfos = new ConcurrentDictionary<Type, EditableCollectionInfo>();
		static readonly Type sArrayEditableCollectionInfoGenericType = typeof( EditableArrayCollectionInfo<> );
		/// <summary>
		/// Closes EditableArrayCollectionInfo&lt;&gt; over the element type through reflection; for
		/// example, int[] gives an EditableArrayCollectionInfo&lt;int&gt;.
		/// </summary>
		static readonly Func<Type, EditableCollectionInfo> sMakeArrayEditableCollectionInfo = paramType =>
		{
			var itemType = paramType.GetElementType();
			var specializedShapeType = sArrayEditableCollectionInfoGenericType.MakeGenericType( itemType );
			return (EditableCollectionInfo)Activator.CreateInstance( specializedShapeType );
		};
		
		// list cache
		static readonly ConcurrentDictionary<Type, EditableCollectionInfo> sListEditableCollectionInfos = new ConcurrentDictionary<Type, EditableCollectionInfo>();
		static readonly Type sListEditableCollectionInfoGenericType = typeof( EditableListCollectionInfo<> );
		/// <summary>
		/// Takes the first generic argument, so this only fits IList&lt;T&gt; itself; for example,
		/// IList&lt;string&gt; gives an EditableListCollectionInfo&lt;string&gt;.
		/// </summary>
		static readonly Func<Type, EditableCollectionInfo> sMakeListEditableCollectionInfo = paramType =>
		{
			Type itemType = paramType.GetGenericArguments()[0];
			Type specializedShapeType = sListEditableCollectionInfoGenericType.MakeGenericType( itemType );
			return (EditableCollectionInfo)Activator.CreateInstance( specializedShapeType );
		};
		/// <summary>
		/// One shared instance serves every type that implements the non-generic IList, whatever
		/// its item type.
		/// </summary>
		static readonly EditableListCollectionInfo sListEditableCollectionInfo = new EditableListCollectionInfo();

		static readonly MemberFilter sEditableListsFilter = ( objMemberInfo, searchCriteria ) =>
			objMemberInfo.DeclaringType != typeof( System.Collections.IEnumerable ); // don't accept methods defined on IEnumerable
		
		/// <summary>
		/// Stored as a delegate so that the recursive lookup below does not allocate a new lambda
		/// on each call.
		/// </summary>
		static readonly Func<Type, EditableCollectionInfo> sGetEditableCollectionFunc = collectionType => EditableCollectionInfo.GetEditableCollection( collectionType );

		/// <summary>
		/// Retrieves the EditableCollectionInfo for the specified parent type.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static EditableCollectionInfo GetEditableCollection(Type parentType)
		{
			return sEditableCollectionCache.GetOrAdd(parentType, paramType => {
              EditableCollectionInfo info;

              // Arrays are tested first because they also implement IList and would otherwise get
              // the shared list info.
              if ( paramType.IsArray )
                return sArrayEditableCollectionInfos.GetOrAdd( paramType, sMakeArrayEditableCollectionInfo );

              // This is checked before IList<T>, so List<int>, which implements both, maps to the
              // shared non-generic info rather than a typed one.
              if ( typeof( IList ).IsAssignableFrom( paramType ) )
                return sListEditableCollectionInfo;

              info = null;
              if ( paramType.IsGenericType && paramType.GetGenericTypeDefinition() == typeof( IList<> ) )
                info = sListEditableCollectionInfos.GetOrAdd( paramType, sMakeListEditableCollectionInfo );
              else
              {
                // A type that implements IList<T> only generically is resolved through the first
                // such interface GetInterfaces returns, which ends in the IList<> branch above; a
                // type with no such interface leaves info null, and that null is cached.
                Type collectionType =
                  Array.Find( paramType.GetInterfaces(), intf => intf.IsGenericType && intf.GetGenericTypeDefinition() == typeof( IList<> ) );
                if ( collectionType != default )
                  info = sEditableCollectionCache.GetOrAdd( collectionType, sGetEditableCollectionFunc );
              }

              return info;
            });
		}

		public bool IsClass { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public bool IsList { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public Type CollectionType { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public Type ItemType { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected EditableCollectionInfo(Type collectionType, Type itemType)
		{
			CollectionType = collectionType;
			ItemType = itemType;
		}

		public abstract int GetCount(object owner);
		
		public abstract object GetItem(object owner, int index);
		
		public abstract void SetItem(object owner, int index, object value);

		/// <summary>
		/// Gives back a collection holding the items: the owner list refilled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual object SetAllItems(object owner, List<object> items)
		{
			// The owner must be an IList that accepts Add after Clear; the same list instance is
			// returned, now holding items in their enumeration order.
			var list = (IList)owner;
			list.Clear();
			foreach ( var item in items )
				list.Add( item );
			return list;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return $"EditableCollectionInfo: {CollectionType.Name}";
		}
	}
	
	/// <summary>
	/// Provides a view into values contained in a collection.
	/// </summary>
	public sealed class EditableCollection : EditableValue
	{
		internal static readonly Type kSelfType = typeof( EditableCollection );
		
		EditableValue mPathParent = default;
		object mParentValueCache = default;
		
		EditableValue[] mIndexValues = default;
		
		public override EditableValue PathParent { [MethodImpl(MethodImplOptions.NoInlining)] get => mPathParent; }
		
		public EditableCollectionInfo CollectionInfo { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		
		public override Type DeclarationType { [MethodImpl(MethodImplOptions.NoInlining)] get => m_DeclarationType; }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EditableCollection(EditableValue pathParent) : base( pathParent.DeclarationType )
		{
			mPathParent = pathParent;
			
			// Caches the parent's current value at construction; GetValue refreshes this cache on
			// every read.
			mParentValueCache = mPathParent.GetValue();
			
			// The info is looked up from the parent's declared type, not from the runtime type of
			// the value it holds.
			CollectionInfo = EditableCollectionInfo.GetEditableCollection( mPathParent.DeclarationType );
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetCount()
		{
			return CollectionInfo.GetCount( m_Value );
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EditableValue GetItemValue(int index)
		{
			// The slot array grows to index + 1 on demand and never shrinks. For example, a first
			// request for index 3 resizes a null array to length 4 and fills only slot 3, and
			// later calls for index 3 reuse that wrapper.
			if ( mIndexValues == null || index >= mIndexValues.Length )
				System.Array.Resize( ref mIndexValues, index + 1 );

			return mIndexValues[index] ?? ( mIndexValues[index] = new EditableCollectionItemValue( this, index ) );
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override object GetValue()
		{
			// The parent is read again on every call, so a collection that has been replaced is
			// noticed.
			object hostValue = mPathParent.GetValue();
			mParentValueCache = hostValue;

			if ( hostValue == null )
				return default( object );

			// validate the hostValue instance, if it doesn't match what we know then we need to reset
			// we explicitly check Target first to avoid allocating the weak reference wrapper object in cases where there is no host
			if ( m_ValueCache == default || !m_ValueCache.TryGetTarget( out object cachedValue ) || !ReferenceEquals( cachedValue, hostValue ) )
			{
				CacheValue( hostValue );
			}

			return hostValue;
				
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void SetValue(object value)
		{
			// note: we intentionally ignore 'value' because collections don't make sense in this context.
			
			
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal EditableCollection() : base(null)
		{
			
		}
		
		/// <summary>
		/// Pool entry point, paired with the parameterless constructor; unlike the public
		/// constructor, it neither reads the parent value nor looks up the info.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void Initialize(EditableValue pathParent, EditableCollectionInfo collectionInfo)
		{
			mPathParent = pathParent;
			CollectionInfo = collectionInfo;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal override void Reset()
		{
			m_PathParent = default;
			mPathParent = default;
			mParentValueCache = default;
			CollectionInfo = default;
			
			if ( mIndexValues != null )
			{
				// Each cached item wrapper is reset before the slots are cleared; the array keeps
				// its length, so a reused instance refills it without resizing.
				for ( int i = 0; i < mIndexValues.Length; ++i )
				{
					if ( mIndexValues[i] != null )
					{
						mIndexValues[i].Reset();
					}
				}

				System.Array.Clear( mIndexValues, 0, mIndexValues.Length );
			}

			base.Reset();
		}
	}
}
