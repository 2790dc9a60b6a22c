/*
 * Holds extension helpers that copy the linked targets of references into a collection, skipping
 * unlinked and duplicate ones. It also builds a reference of a type chosen at run time. The static
 * constructor creates the shared scratch collections, sized from the estimate constants.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Async;
using Carbon.Core.Collections;

namespace Carbon.Attributes
{
    public static class ReferenceHelper
	{
        public delegate bool ReferenceFinderDelegate(Stack<Reference> stack);

		private const int kReferenceDepthEstimate = 20;
		private const int kTypesWithNoEmbeddedReferencesEstimate = 500;
		private static readonly BBIHashSet<Reference> sRecursionHashsetScratchpad;
		private static readonly BBIHashSet<Type> sTypesWithNoEmbeddedReferences;
		private static readonly Stack<Reference> sReferenceStack;
		private static ReferenceFinderDelegate sOnReferenceFoundCallback;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddReferencesArrayToCollection<TReferenceType>(this Reference<TReferenceType>[] references, Collection<TReferenceType> collectionToPopulate)
			where TReferenceType : ObjectBase
		{
			foreach (Reference<TReferenceType> reference in references)
			{
				// TReferenceType serves as both the derived and the base type, so every linked
				// target qualifies.
				collectionToPopulate.TryAddUniqueReference(reference);
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void TryAddUniqueReference<TDerived, TBase>(this Collection<TDerived> collection, Reference<TBase> reference)
			where TDerived : TBase
			where TBase : ObjectBase
		{
			// The "as" cast drops references whose target is unlinked or not a TDerived.
			var derefedReference = reference.ReferenceObject as TDerived;

			if (derefedReference != null && !collection.Contains(derefedReference))
			{
				collection.Add(derefedReference);
			}
		}


        [MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddValidUniqueReferencesOfCollectionType<TDerived, TBase>(this Collection<TDerived> collection, Reference<TBase>[] references)
			where TDerived : TBase
			where TBase : ObjectBase
		{
			// Same rule as TryAddUniqueReference, applied to each element. A target repeated in
			// the array is added once, and a null element throws NullReferenceException.
			for ( int i = 0; i < references.Length; i++ )
			{
				var reference = references[i];

				var concreteReference = reference.ReferenceObject as TDerived;

				if (
					concreteReference != null &&
					!collection.Contains(concreteReference)
				)
				{
					collection.Add(concreteReference);
				}
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		public static Reference CreateTempReference(Type typedReference, ObjectBase referenceObject)
		{
			// If the type is not a Reference subclass, "as" gives null and the next line throws
			// NullReferenceException.
			var reference = Activator.CreateInstance(typedReference) as Reference;
			// Uses the one-argument overload, so a null referenceObject leaves the ID as
			// Suid.Empty.
			reference.SetReferenceObject(referenceObject);
			return reference;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ReferenceHelper()
		{
			sRecursionHashsetScratchpad = new BBIHashSet<Reference>(kReferenceDepthEstimate);
			sTypesWithNoEmbeddedReferences = new BBIHashSet<Type>(kTypesWithNoEmbeddedReferencesEstimate);
			sReferenceStack = new Stack<Reference>(kReferenceDepthEstimate);
		}
	}
}
