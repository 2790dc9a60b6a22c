/*
 * Abstract base for a value that exposes a declaration type, a path parent, and get and set of an
 * object value. Subclasses supply those members, while the base holds backing fields, a value
 * cache and a reset.
 */
#region Using Statements

using System;
using System.Runtime.CompilerServices;

#endregion

namespace Carbon.Attributes
{
    public abstract class EditableValue
    {
        protected Type                    m_DeclarationType;
        protected EditableValue           m_PathParent;
        protected object                  m_Value;
        protected WeakReference<object>   m_ValueCache;

        protected EditableValue(Type declarationType = null)
        {
            m_DeclarationType = declarationType;
        }

        public abstract Type          DeclarationType { get; }
        public abstract EditableValue PathParent      { get; }

        public abstract object GetValue();
        public abstract void SetValue(object value);

        protected void CacheValue(object value)
        {
            // Keeps the value both strongly in m_Value and weakly in m_ValueCache. While m_Value
            // holds it, the weak reference cannot lose its target.
            m_Value = value;
            m_ValueCache = new WeakReference<object>(value);
        }

        internal virtual void Reset()
        {
            // Clears the parent and the cached value but keeps m_DeclarationType from
            // construction.
            m_PathParent = null;
            m_Value = null;
            m_ValueCache = null;
        }
    }
}
