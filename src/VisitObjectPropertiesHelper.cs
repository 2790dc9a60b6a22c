/*
 * Walks an ObjectBase's property values depth-first and records each non-null value with its
 * PropertyInfo. The root's properties come from obj.Properties, and below that only public
 * properties marked with EditableAttribute are followed. A shared visited set stops ObjectBase
 * instances from being walked twice, which breaks cycles that pass through them.
 */
#region Using Statements

using System;
using System.Linq;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

#endregion

namespace Carbon.Attributes
{
    public class VisitObjectPropertiesHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CollectEditableProperties(ObjectBase obj, Collection<VisitedObjectProperty> objectPropertiesScratchpad, HashSet<object> visitedObjects)
        {
            // Marking the root first means a nested property that points back to it isn't walked
            // again.
            visitedObjects.Add(obj);

            var properties = obj.Properties;

            foreach (var property in properties)
            {
                var propertyObj = property.Info.GetValue(obj);

                if (propertyObj == null)
                    continue;

                // Recursing before adding puts nested properties ahead of their container in the
                // scratchpad.
                VisitEditableProperties(propertyObj, objectPropertiesScratchpad, visitedObjects);

                objectPropertiesScratchpad.Add(new VisitedObjectProperty(property.Info, propertyObj));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VisitEditableProperties(object obj, Collection<VisitedObjectProperty> propertyScratchpad, HashSet<object> visitedObjects)
        {
            // Only ObjectBase instances are tracked, so other objects reached along several paths
            // are walked each time they are reached.
            if (obj is ObjectBase objBase)
            {
                if (visitedObjects.Contains(objBase))
                    return;

                visitedObjects.Add(obj);
            }

            var objType = obj.GetType();
            // Value types and strings are leaves: the caller records them, but they are not walked
            // into.
            if (objType.IsValueType || objType == typeof(string))
                return;

            var properties = obj.GetType().GetProperties();

            foreach (var property in properties)
            {
                // The false argument means an EditableAttribute inherited from an overridden
                // property isn't seen.
                if (property.GetCustomAttributes(typeof(EditableAttribute), false).Length == 0)
                    continue;


                var fieldObj = property.GetValue(obj);
                if (fieldObj == null)
                    continue;

                VisitEditableProperties(fieldObj, propertyScratchpad, visitedObjects);

                propertyScratchpad.Add(new VisitedObjectProperty(property, fieldObj));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static T GetAttribute<T>(PropertyInfo info) where T : class
        {
            return info.GetCustomAttribute(typeof(T)) as T;
        }

    }
}
