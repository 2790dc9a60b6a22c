/*
 * Walks an object graph depth first through EditableValue wrappers, calling an operation on each
 * value reached and writing member or item values back when the operation returns true.
 * TraverseValue keeps one TraversalContext per thread behind a weak reference. The context tracks
 * visited instances by reference to stop cycles and pools the object, collection, member and item
 * wrappers needed at each level. Non-array, non-IList class types are walked through their
 * editable fields, arrays and IList types through their items, and any other value is only
 * reported. DefaultWrapValue decides which values the graph wraps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Carbon.Attributes
{
	/// <summary>
	/// Manages an object graph wrapped by EditableValues, along with a cache for those objects
	/// to reduce per-frame allocation.
	/// </summary>
	public sealed partial class EditableObjectGraph
	{
		/// <summary>
		/// Per-graph copy of kDefaultLiteralTypes, so one graph can change its set without touching
		/// the shared defaults.
		/// </summary>
		HashSet<Type> mLiteralTypes = new HashSet<Type>( EditableObjectGraph.kDefaultLiteralTypes );
		
		ConcurrentDictionary<EditableValue, EditableValue> mWrappedValueCache = new ConcurrentDictionary<EditableValue, EditableValue>();
		Func<EditableValue, EditableValue> mWrapValueFunc = default;
		
		public static readonly ICollection<Type> kDefaultLiteralTypes = new[]
		{
			typeof( bool ),
			
			typeof( byte ),
			typeof( sbyte ),
			typeof( ushort ),
			typeof( short ),
			typeof( int ),
			typeof( uint ),
			typeof( long ),
			typeof( ulong ),
			
			typeof( float ),
			typeof( double ),
			typeof( decimal ),
			
			typeof( IntPtr ),
			typeof( UIntPtr ),
			
			typeof( string ),
			typeof( char ),
		};
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static EditableValue DefaultWrapValue( EditableObjectGraph graph, EditableValue sourceValue )
		{
			object wrappedValue = sourceValue.GetValue();
			// Literal types and other value types come back unchanged; only non-null values of
			// non-literal reference declared types go to WrapValue. For example, an int field or a
			// struct field returns the source, a class field holding null returns the source, and
			// a class field holding an instance is wrapped.
			if ( !graph.mLiteralTypes.Contains( sourceValue.DeclarationType ) )
			{
				if ( sourceValue.DeclarationType.IsValueType )
				{
					// type has custom GetHashCode and Equals
					// 	destroys cache that groups object instances
					//	don't support
					return sourceValue;
				}
			}
			else
			{
				return sourceValue;
			}

			return wrappedValue != null ? graph.WrapValue( wrappedValue ) : sourceValue;
		}
		
		/// <summary>
		/// One weak reference per thread: the GC may collect an idle context, and the next call
		/// then builds a new one.
		/// </summary>
		[ThreadStatic]
		static WeakReference<TraversalContext> sContextCache = new WeakReference<TraversalContext>( default );
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TraverseValue( EditableValue value, Func<EditableValue, Type, object, bool> operation )
		{
			// thread-static initializers only run on the first thread
			if ( sContextCache == null )
				sContextCache = new WeakReference<TraversalContext>( default );

			// we have a heap for context, this can help prevent TLS leaks
			if ( !sContextCache.TryGetTarget( out TraversalContext context ) )
				context = new TraversalContext();

			// Reset clears only the visited set; the wrapper pools stay filled, so the next
			// traversal on this thread reuses their wrappers.
			context.TraverseValue( value, operation );
			context.Reset();
			sContextCache.SetTarget( context );
		}

		class TraversalContext
		{
			/// <summary>
			/// By reference, so only the same instance counts as visited, not an equal value.
			/// </summary>
			HashSet<object> mVisitedValues = new HashSet<object>( Carbon.Core.Collections.ReferenceEqualityComparer.Default );
			/// <summary>
			/// Wrapper pools are stacks: a nested level pops different instances than its caller
			/// still holds, and each level pushes its wrappers back before it returns.
			/// </summary>
			Stack<EditableObject> mObjectWrapperPool = new Stack<EditableObject>();
			Stack<EditableMemberValue> mMemberValuePool = new Stack<EditableMemberValue>();
			Stack<EditableCollection> mCollectionWrapperPool = new Stack<EditableCollection>();
			Stack<EditableCollectionItemValue> mItemValuePool = new Stack<EditableCollectionItemValue>();
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Reset()
			{
				mVisitedValues.Clear();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void TraverseValue(EditableValue value, Func<EditableValue, Type, object, bool> operation)
			{
				Type declType = value.DeclarationType;
				
				// Holds the current value read through the wrapper; it drives the visited check
				// and the runtime-type lookups below.
				var type = value.GetValue();

				// if we've visited this object before, bail; strings have nothing to walk into
				if ( type != null && !( type is string ) && !mVisitedValues.Add( type ) )
					return;

				// The operation sees each value before its children. A shared instance gets this
				// call and a descent only on the first path that reaches it, while strings are
				// reported on every path.
				bool processBenders = operation( value, declType, default );
				
				// the operation can signal to early-out
				if ( !processBenders )
					return;

				// a null value has nothing to traverse into
				if ( type == null )
					return;

				// The branch is picked by the declared type, but members and collection info come
				// from the runtime type. For example, a field declared as object that holds a
				// List<int> takes this object branch and is walked through the list's own fields.
				// Structs and interface-typed declarations that are not IList are only reported,
				// never walked.
				if ( declType.IsClass && !declType.IsArray && !typeof(System.Collections.IList).IsAssignableFrom( declType ) )
				{
					var members = EditableMemberInfo.GetEditableMembers( type.GetType() );
					var children = AcquireObjectWrapper( value, members );
					for ( int i = 0; i < children.MemberInfos.Count; ++i )
					{
						var childMemberInfo = children.MemberInfos[i];
						var childValue = children.GetMemberValue( childMemberInfo );
						var fieldType = childValue.DeclarationType;

						// Children are fully visited before the write-back step for their own
						// member, so nested values are finished first.
						TraverseValue( childValue, operation );
						
						// A pooled member value is pointed at the same field; if the operation
						// returns true for it, its WrappedValue is written into the field through
						// the child wrapper.
						var memberValue = AcquireMemberValue( children );
						ApplyMemberValue( memberValue, childMemberInfo );
						if ( operation( memberValue, fieldType, default ) )
						{
							childValue.SetValue( memberValue.WrappedValue );
						}

						ReleaseMemberValue( memberValue );
					}

					ReleaseObjectWrapper( children );
				}
				else if ( declType.IsArray || typeof(System.Collections.IList).IsAssignableFrom( declType ) )
				{
					// Runtime type again, so an IList-declared value gets the info for its actual
					// collection class.
					var collectionInfo = EditableCollectionInfo.GetEditableCollection( type.GetType() );
					var children = AcquireCollectionWrapper( value, collectionInfo );
					int memberCount = children.GetCount();
					for ( int i = 0; i < memberCount; ++i )
					{
						var itemValue = children.GetItemValue( i );
						var itemType = itemValue.DeclarationType;
						TraverseValue( itemValue, operation );
						
						var collectionItemValue = AcquireItemValue( children );
						ApplyItemValue( collectionItemValue, i );
						// As with members, a true result writes the item wrapper's WrappedValue
						// back at index i.
						if ( operation( collectionItemValue, itemType, default ) )
						{
							itemValue.SetValue( collectionItemValue.WrappedValue );
						}

						ReleaseItemValue( collectionItemValue );
					}

					ReleaseCollectionWrapper( children );
				}
			}
			
			/// <summary>
			/// Every Acquire pops a pooled wrapper or creates one and points it at the new host,
			/// and each Release resets before pushing, so pooled wrappers keep no links to the last
			/// graph.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			EditableObject AcquireObjectWrapper( EditableValue value, IReadOnlyList<EditableMemberInfo> memberInfos )
			{
				EditableObject obj;
				if ( mObjectWrapperPool.Count > 0 )
				{
					obj = mObjectWrapperPool.Pop();
				}
				else
				{
					obj = new EditableObject();
				}

				obj.Initialize( value, memberInfos );
				return obj;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void ReleaseObjectWrapper( EditableObject objectWrapper )
			{
				objectWrapper.Reset();
				mObjectWrapperPool.Push( objectWrapper );
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			EditableMemberValue AcquireMemberValue( EditableObject hostValue )
			{
				EditableMemberValue mv;
				if ( mMemberValuePool.Count > 0 )
				{
					mv = mMemberValuePool.Pop();
				}
				else
				{
					mv = new EditableMemberValue();
				}

				mv.Initialize( hostValue );
				
				return mv;
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			void ReleaseMemberValue( EditableMemberValue memberValue )
			{
				memberValue.Reset();
				mMemberValuePool.Push( memberValue );
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			void ApplyMemberValue(EditableMemberValue memberValue, EditableMemberInfo member)
			{
				memberValue.Member = member;
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			EditableCollection AcquireCollectionWrapper( EditableValue hostValue, EditableCollectionInfo collectionInfo )
			{
				EditableCollection collection;
				if ( mCollectionWrapperPool.Count > 0 )
				{
					collection = mCollectionWrapperPool.Pop();
				}
				else
				{
					collection = new EditableCollection();
				}

				collection.Initialize( hostValue, collectionInfo );
				return collection;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void ReleaseCollectionWrapper( EditableCollection collectionWrapper )
			{
				collectionWrapper.Reset();
				mCollectionWrapperPool.Push( collectionWrapper );
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			EditableCollectionItemValue AcquireItemValue( EditableCollection host )
			{
				EditableCollectionItemValue itemValue;
				if ( mItemValuePool.Count > 0 )
				{
					itemValue = mItemValuePool.Pop();
				}
				else
				{
					itemValue = new EditableCollectionItemValue();
				}

				itemValue.Initialize( host );

				return itemValue;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void ReleaseItemValue( EditableCollectionItemValue itemValue )
			{
				itemValue.Reset();
				mItemValuePool.Push( itemValue );
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void ApplyItemValue( EditableCollectionItemValue itemValue, int i )
			{
				itemValue.TargetIndex = i;
			}
		}
	}
}
