/*
 * Pairs a property's metadata with the value read from it during a property walk.
 */
#region Using Statements

using System.Reflection;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Diagnostics;
using System.Runtime.CompilerServices;
using Carbon.Core.IO.Streams;

#endregion

namespace Carbon.Attributes
{
    public struct VisitedObjectProperty
    {
        public readonly PropertyInfo Info;
        /// <summary>
        /// Holds the value read from the property, not the object that declares it, and validators
        /// check this as the value.
        /// </summary>
        public readonly object       Owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VisitedObjectProperty(PropertyInfo info, object owner)
        {
            Info  = info;
            Owner = owner;
        }
    }
}
