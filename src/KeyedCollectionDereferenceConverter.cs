/*
 * Holds the state of a dereference converter for keyed collections: element and key types, a
 * reflected property, the attribute database and a key object, plus static working arrays shared
 * by every instance.
 */
using Carbon.Core;
using System;
using Carbon.Core.Collections;
using System.Reflection;

namespace Carbon.Attributes
{
    public class KeyedCollectionDereferenceConverter : DereferenceConverter
    {
        #region Fields

        private static readonly Type kObjectBaseType = typeof(ObjectBase);
        private static Type[] sWorkingTypeArray;
        private static object[] sWorkingPathDereferenceArray;
        private Type mElementType;
        private Type mKeyType;
        private PropertyInfo mDereferenceGetter;

        private IAttributeDatabase mAttributeDatabase;
        private object mKeyObject;

        #endregion
    }
}
