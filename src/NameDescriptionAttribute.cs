/*
 * Attaches two string identifiers, NameID and DescriptionID, to a property.
 */
#region Using Statements

using System;

#endregion

namespace Carbon.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NameDescriptionAttribute : Attribute
    {
        public string NameID;
        public string DescriptionID;
    }
}
