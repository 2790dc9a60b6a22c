/*
 * Maps each type to its PoolConfiguration. kPoolCount only sets the dictionary's starting capacity
 * and places no limit on entries.
 */
#region Using Statements

using System.Collections.Generic;
using Carbon.Core.Diagnostics;
using Carbon.Core.Pooling;

#endregion

namespace Carbon.Attributes
{
    public sealed class PoolConfigProvider
    {
        private const int kPoolCount = 128;

        public readonly Dictionary<System.Type, PoolConfiguration> PoolConfigs = new Dictionary<System.Type, PoolConfiguration>(kPoolCount);
    }
}
