#region Using Statements

using System;
using System.Runtime.CompilerServices;

#endregion

namespace Carbon.Attributes
{
    /// <summary>
    /// The editor uses this to view a value. PathParent links it to the value that contains it, so
    /// it can be walked back up to the root.
    /// </summary>
    public abstract class EditableValue
    {
        public abstract Type          DeclarationType { get; }
        public abstract EditableValue PathParent      { get; }

        public abstract object GetValue();
        public abstract void SetValue(object value);

        internal abstract void Reset();
    }
}
