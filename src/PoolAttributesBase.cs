using System.Collections.Generic;

using Carbon.Core.Pooling;

namespace Carbon.Attributes 
{
    /// <summary>
    /// Base class for pool settings attributes.
    /// </summary>
    public abstract class PoolAttributesBase : ObjectBase
    {
        #region Methods

        /// <summary>
        /// Returns one or more pool configurations as dictated by this object.
        /// </summary>
        /// <returns>The pool configurations</returns>
        public abstract IEnumerable<PoolConfiguration> GetPoolConfigurations();

        #endregion
    }
}
