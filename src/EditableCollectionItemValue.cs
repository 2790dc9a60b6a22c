/*
 * Addresses one item of a collection by index. Each get or set first asks the parent
 * EditableCollection for its current collection object, then goes through that parent's
 * CollectionInfo. Nothing is cached, so a change to the parent value shows on the next call, and
 * the index is not range-checked here. The internal constructor and Initialize methods fill an
 * instance after creation, and Reset clears it.
 */
using System;

namespace Carbon.Attributes
{
    // An item value is always relative to a collection editing value.
    public sealed class EditableCollectionItemValue : EditableValue
    {
        // Fields
        private EditableCollection mPathParent;
        
        private int mIndex;


        // Properties
        public override Type DeclarationType
        {
            get { return mPathParent.CollectionInfo.ItemType; }
        }

        public override EditableValue PathParent
        {
            get { return mPathParent; }
        }

        public int Index
        {            
            get { return mIndex; }
            private set { mIndex = value; }
        }


        // Constructor
        public EditableCollectionItemValue(EditableCollection host, int index)
        {
            mIndex = index;
            mPathParent = host;
        }


        // Methods
        public override object GetValue()
        {
            // For a parent holding the list [10, 20, 30] and index 1, GetItem returns 20.
            return mPathParent.CollectionInfo.GetItem(mPathParent.GetValue(), mIndex);
        }

        public override void SetValue(object value)
        {
            // The item is written in place into the object the parent returns. The parent's own
            // SetValue is not called.
            mPathParent.CollectionInfo.SetItem(mPathParent.GetValue(), mIndex, value);
        }


        internal EditableCollectionItemValue()
        { }

        internal void InitializeHost(EditableCollection pathParent)
        {
            mPathParent = pathParent;
        }

        internal void InitializeIndex(int index)
        {
            mIndex = index;
        }

        internal override void Reset()
        {
            // Only the index is cleared here; the host reference stays until InitializeHost sets
            // another.
            mIndex = default;
            base.Reset();
        }        
    }
}
