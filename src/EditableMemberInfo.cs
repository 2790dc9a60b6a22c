/*
 * Describes the writable instance fields of a type as EditableMemberInfo entries, each holding the
 * field, its field type, an index and delegates bound to FieldInfo.GetValue and SetValue.
 * GetEditableMembers builds the list once per type and caches it, and each entry's Index is its
 * position in that sorted list, which EditableObject uses to address its per-member wrapper slots.
 */
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Carbon.Core;

namespace Carbon.Attributes
{
	//
	// Wrappers for FieldInfo and PropertyInfo members.
	//
	public sealed partial class EditableMemberInfo
	{
		static readonly ConcurrentDictionary<Type, EditableMemberInfo[]> sEditableMembersCache = new ConcurrentDictionary<Type, EditableMemberInfo[]>();

		/// <summary>
		/// Keeps only instance fields that are not readonly; properties never appear because the
		/// search below asks for fields only.
		/// </summary>
		static readonly MemberFilter sEditableMembersFilter = ( objMemberInfo, searchCriteria ) =>
				(objMemberInfo is FieldInfo fieldInfo && !(fieldInfo.IsStatic || fieldInfo.IsInitOnly));

		/// <summary>
		/// Sorting by metadata token gives a fixed order that does not depend on the order in which
		/// reflection returns members.
		/// </summary>
		static readonly Comparison<MemberInfo> sMemberInfoTokenComparison = ( a, b ) => a.MetadataToken - b.MetadataToken;
		
		static readonly Func<Type, EditableMemberInfo[]> sGetEditableMembersFunc = parentType =>
		{
			var members = parentType.FindMembers( MemberTypes.Field, BindingFlags.Instance|BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic, sEditableMembersFilter, null );
			Array.Sort( members, sMemberInfoTokenComparison );
			var editableMembers = new EditableMemberInfo[members.Length];
			for ( int i = 0; i < members.Length; ++i )
			{
				editableMembers[i] = new EditableMemberInfo(members[i], i);
			}

			// A type with no matching fields gets the shared empty array instead of a new
			// zero-length one.
			return members == null || members.Length == 0 ? Array.Empty<EditableMemberInfo>() : editableMembers;
		};


		/// <summary>
		/// Retrieves an array of editable members for the given type.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IReadOnlyList<EditableMemberInfo> GetEditableMembers( Type parentType )
		{
			return sEditableMembersCache.GetOrAdd(parentType, sGetEditableMembersFunc);
		}

		public MemberInfo MemberInfo { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public Type DeclarationType { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => MemberInfo.Name; }
		
		public int Index { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		
		GetValueDelegate mGetValue = default;
		
		SetValueDelegate mSetValue = default;

		[MethodImpl(MethodImplOptions.NoInlining)]
		EditableMemberInfo( MemberInfo memberInfo, int index )
		{
			// The cast holds because the filter admits only FieldInfo members.
			var fieldInfo = (FieldInfo)memberInfo;
			MemberInfo = memberInfo;
			Index = index;
			DeclarationType = fieldInfo.FieldType;
			mGetValue = fieldInfo.GetValue;
			mSetValue = fieldInfo.SetValue;
		}
		

		[MethodImpl(MethodImplOptions.NoInlining)]
		public object GetValue( object owner )
		{
			object retVal = default( object );
			try
			{
				// A failed read is logged and yields null instead of propagating; SetValue has no
				// such guard, so its exceptions reach the caller.
				retVal = mGetValue( owner );
			}
			catch ( Exception e )
			{
				Debug.LogException( e );
			}

			return retVal;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetValue( object owner, object value )
		{
			mSetValue( owner, value );
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return this.Name;
		}
		
		delegate object GetValueDelegate( object owner );
		
		delegate void SetValueDelegate( object owner, object value  );
	}
}
