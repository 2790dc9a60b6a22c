/*
 * Defines links between attribute objects. A Reference keeps the target's Suid, its runtime type
 * and, once resolved, the target object itself. Reference<T> fixes the declared target type and
 * converts implicitly to T. Equality and hashing use only the ID and the declared type, never the
 * resolved object, so an unresolved and a resolved reference to the same record compare equal.
 * Factory methods build either a reference linked to an existing object or an empty one, and
 * IsEmpty reports whether a target is actually linked.
 */
using System;
using System.Runtime.CompilerServices;

using Carbon.Core;
using Carbon.Core.Extensions;
using Carbon.Core.Utility;
using Carbon.Localization;
using LitJson;
using Debug = Carbon.Core.Debug;

namespace Carbon.Attributes
{
    public class Reference<T> : Reference
		where T : ObjectBase
	{
        /// <summary>
        /// The declared type T, not the runtime type of the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Type GetReferenceType()
		{
			return typeof(T);
		}

        /// <summary>
        /// The linked object, for reading.
        /// </summary>
        public T ConstLoad() => this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator T(Reference<T> typedReference)
		{
			// Yields null when nothing is linked or the target is not a T; a null reference itself
			// throws NullReferenceException.
			return typedReference.ReferenceObject as T;
		}
    }


	public abstract class Reference
	{
		private ObjectBase mReferenceObject = null;
		private Suid mReferenceID = Suid.Empty;
		private Type mReferenceObjectType = null;

		public abstract Type GetReferenceType();

		[DirectCopyOnMigration]
		[PropertyMetadata(Mutable = false)]
		public Suid ReferenceID {
			get { return mReferenceID; }
			internal set {
				// Setting the ID drops any linked object and clears the stored type, leaving the
				// reference unresolved.
				SetReferenceObject(null, value);
			}
		}
        [JsonIgnoreAttribute(JsonIgnore.Both), DirectCopyOnMigration, PropertyMetadata(Mutable = false)]
		public Type ReferenceObjectType
		{
			get { return mReferenceObjectType; }
			private set {
				mReferenceObjectType = value;
			}
		}

		[JsonIgnoreAttribute(JsonIgnore.Both), DirectCopyOnMigration, PropertyMetadata(Mutable = false)]
		public ObjectBase ReferenceObject {
			get { return mReferenceObject; }
		}
        /// <summary>
        /// Set for a reference to a lazy type; such a reference is linked on first use.
        /// </summary>
        [JsonIgnoreAttribute(JsonIgnore.Both)]
        public bool IsLazy { get; internal set; }

        [JsonIgnoreAttribute(JsonIgnore.Both)]
        public bool IsLazyResolved { get; internal set; }

        /// <summary>
        /// Built from ToString, so an unresolved reference is named just ".json".
        /// </summary>
        public string Name => ToString();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Reference<T> CreateReferenceTo<T>(T referencedObject)
			where T : ObjectBase
		{
			// The initializer can set private fields because it runs inside Reference; a null
			// referencedObject throws at referencedObject.ID.
			return new Reference<T>()
			{
				mReferenceObject = referencedObject,
				mReferenceID = referencedObject.ID,
				mReferenceObjectType = referencedObject.GetType()
			};
		}


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Reference GetEmptyReference(Type referenceType)
		{
			// Only direct subclasses such as Reference<T> pass; the type also needs a public
			// parameterless constructor for Activator.
			Debug.fAssert(referenceType.BaseType == typeof(Reference), "If this isn't a reference, what is this?");
			var reference = Activator.CreateInstance(referenceType) as Reference;
			reference.mReferenceObject = null;
			reference.mReferenceID = Suid.Empty;
			reference.ReferenceObjectType = null;

			return reference;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Reference<T> GetEmptyReference<T>() where T : ObjectBase
		{
			return GetEmptyReference(typeof(Reference<T>)) as Reference<T>;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return $"{mReferenceObject?.Name}.json";
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public override Boolean Equals(Object obj)
		{
			// References with the same ID but different declared types are unequal.
			return ( mReferenceID == ( obj as Reference ).TryGet(x => x.mReferenceID) )
				&& ( GetReferenceType() == ( obj as Reference ).TryGet(x => x.GetReferenceType()) );
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public override Int32 GetHashCode()
		{
			// Combines the same two values Equals compares, keeping hash and equality consistent.
			return mReferenceID.GetHashCode() ^ GetReferenceType().GetHashCode();
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReferenceObject(ObjectBase value)
		{
			// With null, the old ID and type are kept while the linked object is cleared.
			if (value != null)
			{
				mReferenceID = value.ID;
				mReferenceObjectType = value.GetType();
			}
			mReferenceObject = value;
		}


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReferenceObject(ObjectBase value, Suid id)
		{
			// Unlike the one-argument overload, a null value takes the given id and clears the
			// type.
			if (value != null)
			{
				mReferenceID = value.ID;
				mReferenceObjectType = value.GetType();
			}
			else
			{
				mReferenceID = id;
				mReferenceObjectType = null;
			}

			mReferenceObject = value;
		}
	}

	public static class ReferenceExtensions
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Boolean IsEmpty(this Reference reference)
		{
			// True even when ReferenceID is set but the target was never linked.
			return reference == null || reference.ReferenceObject == null;
		}
	}
}
