/*
 * Presents the object that a Reference points at as an editable value, with the Reference-holding
 * value as its parent. Its declared type is the T of the parent's declared Reference<T>, or
 * ObjectBase for any other declaration. Both that type and the parent's Reference are cached on
 * first use. Instances are pooled by the traversal, and Initialize only rebinds the parent, so
 * Reset must clear the caches before reuse.
 */
using System;
using System.Threading;
using Carbon.Core;

namespace Carbon.Attributes
{
    public sealed class EditableReferenceValue: EditableValue
    {
        public static readonly Type kReferenceType = typeof(Reference);
        public static readonly Type kGenericReferenceType = typeof(Reference<>);

        public override Type DeclarationType
        {
            get
            {
                if (mPathParent == null)
                {
                    return null;
                }

                if (mCachedType == null)
                {
                    Type mapType;
                    Type declType = mPathParent.DeclarationType;

                    // CompareExchange keeps whichever type was stored first if two threads compute
                    // it at once.
                    if (declType.IsConstructedGenericType && declType.GetGenericTypeDefinition() == kGenericReferenceType)
                    {
                        mapType = declType.GetGenericArguments()[0];
                    }
                    else
                    {
                        mapType = typeof(ObjectBase);
                    }

                    Interlocked.CompareExchange(ref mCachedType, mapType, null);
                }

                return mCachedType;
            }
        }

        public override EditableValue PathParent
        {
            get
            {
                return mPathParent;
            }
        }

        private Type mCachedType;
        private EditableValue mPathParent;

        private Reference mParentValueCache;

        public EditableReferenceValue(EditableValue pathParent)
        {
            Initialize(pathParent);
        }

        public override object GetValue()
        {
            if (mParentValueCache == null)
            {
                mParentValueCache = (Reference)PathParent.GetValue();
            }

            // A lazy reference that is not yet resolved reads as null.
            return (mParentValueCache.IsLazy == false || mParentValueCache.IsLazyResolved)
                ? mParentValueCache.ReferenceObject
                : null;
        }

        public override void SetValue(object value)
        {
            if (mParentValueCache == null)
            {
                mParentValueCache = (Reference)PathParent.GetValue();
            }

            // The value must be an ObjectBase or null; any other type fails the cast.
            mParentValueCache.SetReferenceObject((ObjectBase)value);
        }

        #region Wrapper Code

        // NOTE: IMPORTANT!
        // These members exist to support the 'NullGC' wrapper pool in the EditableObjectTraversal. These "wrapper" types
        // are intended to be a simple way for editable objects to encapsulate all of the info required from one layer
        // to the next and is not a general purpose class.

        internal EditableReferenceValue()
        {
        }

        internal void Initialize(EditableValue pathParent)
        {
            mPathParent = pathParent;
        }

        internal override void Reset()
        {
            mCachedType = null;
            mPathParent = null;
            mParentValueCache = null;
        }

        #endregion
    }
}
