/*
 * Gives a property or field inclusive numeric bounds, which ObjectBaseValidator checks.
 */
#region Using Statements

using System;

#endregion

namespace Carbon.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ValueRangeAttribute : Attribute
    {
        public double MinValue;
        public double MaxValue;
    }
}
