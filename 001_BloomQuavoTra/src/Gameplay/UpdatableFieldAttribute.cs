/*
 * Attribute that names an updatable field and, optionally, the key it has in a global property
 * table.
 */
using System;

namespace Bloom.QuavoTra.Gameplay
{
    /// <summary>
    /// 可更新属性
    /// </summary>
    public class UpdatableFieldAttribute : Attribute
    {
        /// <summary>
        /// 在全局属性表中的索引
        /// 需要在字典中表示的域
        /// </summary>
        public String Key { get; private set; }

        /// <summary>
        /// 对象对应的更新属性字段
        /// </summary>
        public String Field { get; private set; }

        /// <summary>
        /// With only a field given, Key is the empty string rather than null.
        /// </summary>
        public UpdatableFieldAttribute(String field) { Field = field; Key = String.Empty; }
        public UpdatableFieldAttribute(String field, String key)
        {
            Field = field;
            Key = key;
        }
    }
}
