/*
 * Adapters that let editing code count, read and write collection items by index without knowing
 * the concrete collection type. Typed and untyped variants exist for arrays and for lists, and
 * each passes its collection type and item type to the base class. Owners are cast with as, so an
 * owner of another type becomes null and the access that follows throws NullReferenceException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Carbon.Attributes
{
	internal sealed class EditableArrayCollectionInfo<T> : EditableCollectionInfo
	{
		public EditableArrayCollectionInfo() : base(typeof(T[]), typeof(T)) { }

		// Methods
		public override int GetCount(Object owner)
        {
			return (owner as T[]).Length;
		}
		
		public override object GetItem(Object owner, int index)
        {
			return (owner as T[])[index];
		}

		/// <summary>
		/// (T)value throws InvalidCastException for a value that is not a T, and throws
		/// NullReferenceException for null when T is a value type.
		/// </summary>
		public override void SetItem(Object owner, int index, Object value)
        {
            (owner as T[])[index] = (T)value;
		}

		/// <summary>
		/// Arrays cannot grow, so a new array is given back.
		/// </summary>
		public override object SetAllItems(Object owner, List<Object> items)
		{
			// The owner is not read. The new array holds the items in list order, and the cast
			// fails for any item that is not a T.
			return items.ConvertAll(item => (T)item).ToArray();
		}
	}

    /// <summary>
    /// Works for any array through Array.GetValue and SetValue with one index, so only
    /// one-dimensional arrays are handled; others make those calls throw ArgumentException.
    /// </summary>
    internal class EditableArrayCollectionInfo : EditableCollectionInfo
    {
        public EditableArrayCollectionInfo() : base(typeof(Array), typeof(object)) { }

        // Methods
        public override int GetCount(Object owner)
        {
            return (owner as Array).Length;
        }

        public override object GetItem(Object owner, int index)
        {
            return (owner as Array).GetValue(index);
        }

        public override void SetItem(Object owner, int index, Object value)
        {
            (owner as Array).SetValue(value, index);
        }
    }

    internal sealed class EditableListCollectionInfo<T> : EditableCollectionInfo
    {
        /// <summary>
        /// Wraps any IList&lt;T&gt;, arrays included, since T[] implements that interface.
        /// </summary>
        public EditableListCollectionInfo() : base(typeof(IList<T>), typeof(T)) { }

        // Methods
        public override int GetCount(Object owner)
        {
            return (owner as IList<T>).Count;
        }

        public override object GetItem(Object owner, int index)
        {
            return (owner as IList<T>)[index];
        }

        public override void SetItem(Object owner, int index, Object value)
        {
            (owner as IList<T>)[index] = (T)value;
        }
    }

    internal sealed class EditableListCollectionInfo : EditableCollectionInfo
    {
        /// <summary>
        /// Non-generic fallback: items are read and written as object, with no cast performed here.
        /// </summary>
        public EditableListCollectionInfo() : base(typeof(IList), typeof(object)) { }

        public override int GetCount(Object owner)
        {
            return (owner as IList).Count;
        }

        public override object GetItem(Object owner, int index)
        {
            return (owner as IList)[index];
        }

        public override void SetItem(Object owner, int index, Object value)
        {
            (owner as IList)[index] = value;
        }
    }
}
