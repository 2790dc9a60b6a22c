/*
 * Top of an editable value chain. It holds an object directly and has no PathParent. Every write
 * goes through Value, which keeps the cached runtime type in step; DeclarationType reports that
 * type, so it is null while the value is null.
 */
using System;

namespace Carbon.Attributes
{
    public sealed class EditableRootValue : EditableValue
    {
        // Fields
        private Type mCachedType;

        private object mValue;


        // Properties
        public override Type DeclarationType
        {
            // The runtime type of the held value.
            get { return mCachedType; }
        }

        public override EditableValue PathParent
        {
            get { return null; }
        }

        public object Value
        {
            get { return mValue; }
            // For the value 5 the cached type becomes System.Int32; for null it becomes null.
            private set { mValue = value; mCachedType = value?.GetType(); }
        }


        // Constructor
        public EditableRootValue(object value) 
        {
            Value = value;
        }


        // Methods
        public override object GetValue()
        {
            return Value;
        }

        public override void SetValue(object value)
        {
            Value = value;
        }


        internal EditableRootValue()
        { }

        internal void Initialize(object value)
        {
            Value = value;
        }

        internal override void Reset()
        {
            // Assigning through Value clears the cached type as well as the value.
            Value = default;            
            base.Reset();
        }
    }
}
