/*
 * One field entry in a data-class schema as DataClassTypeJsonSerializer builds it; Nullable holds
 * the text true or false, not a bool.
 */
using System.Runtime.Serialization;

namespace IXVEVO.Analytics.DataClass
{
    [DataContract]
    internal sealed class DataClassField
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "nullable")]
        public string Nullable { get; set; }
    }
}
