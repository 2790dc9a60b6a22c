/*
 * Flattens a set of referenced pool settings objects into one sequence of pool configurations.
 * GetPoolConfigurations walks Pools in array order, loads each reference with ConstLoad and yields
 * that object's configurations in turn, so a referenced composite expands its own children in
 * place.
 */
using System;
using System.Collections.Generic;

using Carbon.Core;
using Carbon.Core.Pooling;

namespace Carbon.Attributes
{
    /// <summary>
    /// Object pooling configuration for a hierarchy of commonly pooled objects.
    /// </summary>
    [AttributeType]
    public sealed class CompositePoolAttributes : PoolAttributesBase
    {
        #region Fields

        private Reference<PoolAttributesBase>[] mPools;

        #endregion

        #region Properties

        /// <summary>
        /// The pool configurations.
        /// </summary>
        [PropertyMetadata(true, "Pools", "Pooling", "The pool configurations")]
        public Reference<PoolAttributesBase>[] Pools 
        {
            get {return mPools;}
            set {mPools = value;}
        }

        #endregion

        #region Constructors

        public CompositePoolAttributes() 
        {
        }

        #endregion

        #region Methods

        public override IEnumerable<PoolConfiguration> GetPoolConfigurations()
        {
            // A null Pools array gives an empty sequence rather than an exception; being an
            // iterator, this check runs only when enumeration starts.
            if(Pools == null)
                yield break;

            foreach(var poolAttribs in Pools)
            {
                // Example: Pools [A, B], where B is a composite of C and D, yields A's
                // configuration, then C's, then D's.
                foreach(var config in poolAttribs.ConstLoad().GetPoolConfigurations())
                {
                    yield return config;
                }
            }
        }

        #endregion
    }
}
