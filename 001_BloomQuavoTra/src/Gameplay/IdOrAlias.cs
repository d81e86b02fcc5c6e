/*
 * Carries either a class ID or an alias; the string form sets ID to -1, which CreateEntity reads
 * as the alias form, and the implicit conversions accept ints or strings directly.
 */
using System;

namespace Bloom.QuavoTra.Gameplay
{
    /// <summary>
    /// 为标识某些资源的ID或着别名
    /// </summary>
    [Serializable]
    public struct IdOrAlias
    {
        public int ID;          // or ClassID
        public string Alias;

        public IdOrAlias(string alias) { Alias = alias; ID = -1; }

        public IdOrAlias(int id) { ID = id; Alias = null; }

        /// <summary>
        /// A default value has ID 0 and so counts as valid.
        /// </summary>
        public bool IsValid { get { return ID >= 0 || Alias != null; } }

        public static implicit operator IdOrAlias(string alias) { return new IdOrAlias(alias); }

        public static implicit operator IdOrAlias(int id) { return new IdOrAlias(id); }
    }
}
