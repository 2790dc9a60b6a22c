using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Carbon.Attributes
{
	//
	// Editable objects are containers for member values (fields/properties).
	//
	// Tightly coupled with EditableMemberValue to assist with allocation-light 
	//	object wrapper traversal.
	public sealed class EditableObject : EditableValue
	{
		internal static readonly Type kSelfType = typeof( EditableObject );
		
		EditableValue mPathParent = default;
		object mParentValueCache = default;
		
		EditableValue[] mMemberValues = default;
		
		public override EditableValue PathParent { [MethodImpl(MethodImplOptions.NoInlining)] get => mPathParent; }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EditableObject( EditableValue pathParent ) : base((pathParent?.DeclarationType ?? kSelfType))
		{
			mPathParent = pathParent;
			
			object hostValue = mPathParent.GetValue();
			mParentValueCache = hostValue;
			
			// Members come from the runtime type of the parent value, which must be non-null.
			var hostType = hostValue.GetType();
			MemberInfos = EditableMemberInfo.GetEditableMembers( hostType );
		}
		
		public IReadOnlyList<EditableMemberInfo> MemberInfos { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		
		public override Type DeclarationType { [MethodImpl(MethodImplOptions.NoInlining)] get => m_DeclarationType; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EditableValue GetMemberValue( EditableMemberInfo memberInfo )
		{
			// Slots are indexed by EditableMemberInfo.Index, so the array size follows the highest
			// member index requested; for example, index 4 gives a length of 5.
			if ( mMemberValues == null || memberInfo.Index >= mMemberValues.Length )
				System.Array.Resize( ref mMemberValues, memberInfo.Index + 1 );

			return mMemberValues[memberInfo.Index] ?? ( mMemberValues[memberInfo.Index] = new EditableMemberValue( this, memberInfo ) );
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override object GetValue()
		{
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
			// note: we intentionally ignore 'value' because objects don't make sense in this context.
			
			
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal EditableObject() : base(null)
		{
			
		}
		
		/// <summary>
		/// Pooled counterpart to the public constructor; it leaves the parent value cache unset.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void Initialize(EditableValue pathParent, IReadOnlyList<EditableMemberInfo> memberInfos)
		{
			mPathParent = pathParent;
			MemberInfos = memberInfos;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal override void Reset()
		{
			m_PathParent = default;
			mPathParent = default;
			mParentValueCache = default;
			MemberInfos = default;
			// Member wrappers are reset and cleared before the base reset so that a pooled
			// instance releases the previous graph.
			if ( mMemberValues != null )
			{
				for ( int i = 0; i < mMemberValues.Length; ++i )
				{
					if ( mMemberValues[i] != null )
					{
						mMemberValues[i].Reset();
					}
				}

				System.Array.Clear( mMemberValues, 0, mMemberValues.Length );
			}

			base.Reset();
		}
	}
}
