/*
 * Class-level name, id and version of a data class, read by BaseDataClass and the schema
 * serializer.
 */
using System;

namespace IXVEVO.Analytics.DataClass
{
    [AttributeUsage(AttributeTargets.Class)]
    internal class DataClassInfo : Attribute
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public DataClassInfo()
        {
            //empty ctor
        }
    }
}
