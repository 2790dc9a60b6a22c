/*
 * Wraps a single PoolConfiguration so it can stand wherever PoolAttributesBase is expected, such
 * as in the Pools of a composite. GetPoolConfigurations yields just the stored Configuration, and
 * the load hook only reports the object as done to the database.
 */
using System;
using System.Collections.Generic;
using LitJson;

using Carbon.Core;
using Carbon.Core.Pooling;
using Carbon.Core.Utility;

namespace Carbon.Attributes
{
    /// <summary>
    /// Object pooling configuration for a single type.
    /// </summary>
    [AttributeType]
    public sealed class PoolAttributes : PoolAttributesBase, IPostProcessed
    {
        #region Fields

        private PoolConfiguration mConfiguration;

        #endregion

        #region Constructors

        public PoolAttributes() 
        {
        }

        #endregion

        #region Serialized Properties

        /// <summary>
        /// Pool settings for a type.
        /// </summary>
        [DirectCopyOnMigration]
        [PropertyMetadata(true, "Configuration", "Pooling", "Pool settings for a type")]
        public PoolConfiguration Configuration 
        {
            get {return mConfiguration;}
            set {mConfiguration = value;}
        }

        #endregion

        #region PoolAttributesBase Implementation

        public override IEnumerable<PoolConfiguration> GetPoolConfigurations()
        {
            // Yields exactly one element, even when Configuration is null, so callers that
            // enumerate it, such as a composite, receive that null unchanged.
            yield return mConfiguration;
        }

        #endregion

        #region IPostProcessed Implementation

        void IPostProcessed.OnLoad(IAttributeDatabase attributeDB)
        {
            // Does no post-processing of the configuration; it only calls AssertDone with the
            // "Pool" label.
            attributeDB.AssertDone("Pool");
        }

        #endregion
    }
}
