/*
 * Marks a property as a serialized field keyed by Id; Order defaults to int.MaxValue, so fields
 * without an explicit order sort after those that have one.
 */
using System;

namespace IXVEVO.Analytics.DataClass
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class DataClassFieldInfo : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Order { get; set; }
        public bool Nullable { get; set; }

        public DataClassFieldInfo(string id)
        {
            this.Id = id;
            this.Order = int.MaxValue;
        }
    }
}
