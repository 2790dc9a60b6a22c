/*
 * Checks an ObjectBase and each non-null property value reachable from it against per-type rules,
 * and builds a one-line report. Validate gathers properties through VisitObjectPropertiesHelper,
 * then runs every entry of mValidatorActions whose predicate matches each property. The rules
 * check numbers against a ValueRangeAttribute, strings against null, and single or arrayed
 * Reference values against the reference database. The report starts with the object's display
 * name and ends with OK or with the localised names of failing properties. The scratch collections
 * are instance fields that are reset at the start of each Validate.
 */
#region Using Statements

using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

using Carbon.Core;
using Carbon.Core.Collections;
using System.Runtime.CompilerServices;
#endregion

namespace Carbon.Attributes
{
    public class ObjectBaseValidator : AttributeValidatorBase<ObjectBase>
    {
        private const int     kExpectedMaxPropertiesPerObject = 100;
        /// <summary>
        /// Scratch state is reused by every Validate call and cleared at its start, so one call's
        /// properties or visited objects don't carry into the next.
        /// </summary>
        private readonly Collection<VisitedObjectProperty> mPropertyScratchpad;
        private readonly HashSet<object> mVisitedObjects;
        private readonly StringBuilder mStringBuilder;

        /// <summary>
        /// Pairs a predicate that picks which properties a rule applies to with the rule itself.
        /// The rule gets the root object, the property, its value and a message builder, and
        /// returns false on failure.
        /// </summary>
        private struct TypeValidatorAction
        {
            public readonly Predicate<PropertyInfo> IsType;
            public readonly Func<ObjectBase, PropertyInfo, object, StringBuilder, bool> IsValidInstanceOfType;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public TypeValidatorAction(Predicate<PropertyInfo> isType, Func<ObjectBase, PropertyInfo, object, StringBuilder, bool> isValidInstanceOfType)
            {
                IsType = isType;
                IsValidInstanceOfType = isValidInstanceOfType;
            }
        }
        private List<TypeValidatorAction> mValidatorActions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValidationResult Validate(IAttributeDatabase attributeDb, ObjectBase obj)
        {
            var result    = new ValidationResult();
            // Pooled builder that receives the localised property name for each failure.
            var localised = StringBuilderPool.GetNext();

            mPropertyScratchpad.Clear();
            mStringBuilder.Clear();
            mVisitedObjects.Clear();

            // After this call the scratchpad holds nested properties ahead of the property that
            // contains them, each paired with its non-null value.
            VisitObjectPropertiesHelper.CollectEditableProperties(obj, mPropertyScratchpad, mVisitedObjects);

            // For display name Crate the report begins with "Object Crate", a tab and "- ".
            result.Message.Append("Object ").Append(obj.DisplayName).Append("\t- ");

            foreach (var property in mPropertyScratchpad)
            {
                // Every action is tried for each property, not just the first match, so a property
                // matched by two predicates is checked by both.
                foreach (var action in mValidatorActions)
                {
                    if (!action.IsType(property.Info))
                        continue;

                    // property.Owner holds the property's value rather than the object that
                    // declares it, and obj stays the root object even for nested properties.
                    if (!action.IsValidInstanceOfType(obj, property.Info, property.Owner, mStringBuilder))
                    {
                        // Any single failure marks the whole result as Error and adds the
                        // localised property name. The continue moves to the next action, so a
                        // property that fails several rules is named once per failure.
                        result.State = ValidationState.Error;

                        LocalisationProvider.Get(property.Info.Name, localised);
                        result.Message.Append(localised + " ");
                        continue;
                    }
                }
            }

            // With no failure the report reads like "Object Crate", a tab, "- OK". Otherwise it
            // ends with the space-separated failing names.
            if (result.State == ValidationState.Good)
            {
                result.Message.Append("OK");
                return result;
            }
            
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateNumericProperty(ObjectBase rootObj, PropertyInfo propertyInfo, object propertyObj, StringBuilder message)
        {            
            // A char becomes its character code, and other numeric types go through
            // Convert.ChangeType to double; for example, an int 150 becomes 150.0.
            var value    = propertyObj is char c ? c : (double)Convert.ChangeType(propertyObj, typeof(double));
            var rangeInf = GetAttribute<ValueRangeAttribute>(propertyInfo);

            // Without a ValueRangeAttribute any number passes. Both bounds are inclusive: with
            // MinValue 0 and MaxValue 100, the value 100 passes while 150 fails with "Value above
            // Maximum of 100".
            if (rangeInf != null)
            {
                if (value < rangeInf.MinValue)
                {
                    message.Append($"Value below Minimum of {rangeInf.MinValue}");
                    return false;
                }

                if (value > rangeInf.MaxValue)
                {
                    message.Append($"Value above Maximum of {rangeInf.MaxValue}");
                    return false;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateStringProperty(ObjectBase rootObj, PropertyInfo propertyInfo, object propertyObj, StringBuilder message)
        {
            // Any non-null string passes, including an empty one.
            if (propertyObj != null)
                return true;

            // No string should be set to null
            message.Append($"Field '{propertyInfo.Name}' is null");
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateReference(Reference reference, string propertyName, bool isRequiredReference, out string message)
        {
            // Checks run in this order. An unset Guid fails only when the reference is required. A
            // set Guid must then pass reference.IsValid, and its ID must equal the DatabaseSuid of
            // ValidatorServices.ReferenceDatabase. Success returns true with a null message.
            if(!reference.Guid.IsValid)
            {
                if (isRequiredReference)
                {
                    message = $"[{propertyName}] No reference selected";
                    return false;
                }

                message = null;
                return true;
            }

            if (!reference.IsValid)
            {
                message = $"[{propertyName}] Reference with ID {reference.Guid.RawData} not found";
                return false;
            }

            if (reference.ID.CompareTo(ValidatorServices.ReferenceDatabase.DatabaseSuid) != 0)
            {
                message = $"[{propertyName}] Wrong reference database ID (is: {reference.ID.RawData} , expected: {ValidatorServices.ReferenceDatabase.DatabaseSuid.RawData})";
                return false;
            }

            message = null;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateReferenceProperty(ObjectBase rootObj, PropertyInfo propertyInfo, object propertyObj, StringBuilder message)
        {
            var reference = (Reference)propertyObj;
            // A reference counts as required only when the property carries
            // EditorRequiredReferenceAttribute.
            var requiredReference = GetAttribute<EditorRequiredReferenceAttribute>(propertyInfo) != null;

            if (!ValidateReference(reference, propertyInfo.Name, requiredReference, out var refMessage))
            {
                message.Append(refMessage);
                return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateReferenceArrayProperty(ObjectBase rootObj, PropertyInfo propertyInfo, object propertyObj, StringBuilder message)
        {
            var referenceList = (Reference[])propertyObj;

            for (int i = 0; i < referenceList.Length; i++)
            {
                // Array elements are never treated as required, so unset entries pass. Checking
                // stops at the first failing element, which is named like Targets[2].
                if (!ValidateReference(referenceList[i], $"{propertyInfo.Name}[{i}]", false, out var refMessage))
                {
                    message.Append(refMessage);
                    return false;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsNumericType(Type t)
        {            
            // Type.GetTypeCode maps the type to a TypeCode, and any code outside this list, such
            // as Boolean, String or Object, counts as non-numeric.
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each predicate also requires EditableAttribute on the property, so a collected property
        /// without it matches no rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsNumericProperty(PropertyInfo info) => IsNumericType(info.PropertyType) && GetAttribute<EditableAttribute>(info) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsStringProperty(PropertyInfo info) => info.PropertyType == typeof(string) && GetAttribute<EditableAttribute>(info) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsReferenceProperty(PropertyInfo info) => info.PropertyType == typeof(Reference) && GetAttribute<EditableAttribute>(info) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsReferenceArrayProperty(PropertyInfo info) => info.PropertyType == typeof(Reference[]) && GetAttribute<EditableAttribute>(info) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static T GetAttribute<T>(PropertyInfo info) where T : class
        {
            // Returns null when the property lacks the attribute.
            return info.GetCustomAttribute(typeof(T)) as T;
        }

    }
}
