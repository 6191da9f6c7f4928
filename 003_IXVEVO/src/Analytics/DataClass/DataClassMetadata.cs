/*
 * Schema document for one data class: name, id and version from DataClassInfo plus the field list.
 * The DataMember orders fix the emitted key order as name, id, version, fields, and Fields is
 * assigned after construction.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace IXVEVO.Analytics.DataClass
{
    [DataContract]
    internal class DataClassMetadata
    {
        [DataMember(Name = "name", Order = 0)]
        public string Name { get; private set; }
        [DataMember(Name = "id", Order = 1)]
        public string Id { get; private set; }
        [DataMember(Name = "version", Order = 2)]
        public string Version { get; private set; }
        [DataMember(Name = "fields", Order = 3)]
        public IList<DataClassField> Fields { get; set; }

        public DataClassMetadata(string name, string id, string version)
        {
            Name = name;
            Id = id;
            Version = version;
        }
    }
}
