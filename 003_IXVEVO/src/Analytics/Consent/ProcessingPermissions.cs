/*
 * Records three consent choices, each Accepted, Rejected or Unknown, and turns them into JSON or
 * into a bit mask. The serializer works only with the private string properties, which move enum
 * names to and from the public fields. OnDeserializing resets all three choices before the JSON
 * values are applied. ProcessData and GetBits count only Accepted, so Rejected and Unknown are
 * treated the same.
 */
using log4net;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace IXVEVO.Analytics.Consent
{
  [DataContract]
  internal class ProcessingPermissions
  {
    public enum ProcessingPermissionValue
    {
      Accepted,
      Rejected,
      Unknown
    }

    /// <summary>
    /// The JSON value is the enum name, for example "Accepted". The setter parses without regard to
    /// case, so "accepted" also works, but a name outside the enum throws and deserialization
    /// fails.
    /// </summary>
    [DataMember(Name = "marketing")]
    private string MarketingString
    {
      get => Enum.GetName(typeof(ProcessingPermissionValue), Marketing);
      set => Marketing = (ProcessingPermissionValue)Enum.Parse(typeof(ProcessingPermissionValue), value, true);
    }

    [DataMember(Name = "support")]
    private string SupportString
    {
      get => Enum.GetName(typeof(ProcessingPermissionValue), Support);
      set => Support = (ProcessingPermissionValue)Enum.Parse(typeof(ProcessingPermissionValue), value, true);
    }

    [DataMember(Name = "product_enhancement")]
    private string ProductEnhancementString
    {
      get => Enum.GetName(typeof(ProcessingPermissionValue), ProductEnhancement);
      set => ProductEnhancement = (ProcessingPermissionValue)Enum.Parse(typeof(ProcessingPermissionValue), value, true);
    }

    /// <summary>
    /// This initializer runs only for instances built with new, not for deserialized ones.
    /// </summary>
    public ProcessingPermissionValue Marketing = ProcessingPermissionValue.Unknown;

    public ProcessingPermissionValue Support = ProcessingPermissionValue.Unknown;

    public ProcessingPermissionValue ProductEnhancement = ProcessingPermissionValue.Unknown;

    /// <summary>
    /// Deserializing runs no constructor or initializer, so a choice missing from the JSON would
    /// stay 0 (Accepted); it starts as Unknown here instead.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
      Marketing = Support = ProductEnhancement = ProcessingPermissionValue.Unknown;
    }

    public string ToJson()
    {
      var stream = new MemoryStream();
      var serializer = new DataContractJsonSerializer(typeof(ProcessingPermissions));
      serializer.WriteObject(stream, this);
      stream.Position = 0;

      var sr = new StreamReader(stream);
      return sr.ReadToEnd();
    }

    /// <summary>
    /// Returns true when at least one choice is Accepted.
    /// </summary>
    public bool ProcessData()
    {
      return Marketing == ProcessingPermissionValue.Accepted ||
        Support == ProcessingPermissionValue.Accepted ||
        ProductEnhancement == ProcessingPermissionValue.Accepted;
    }

    /// <summary>
    /// Each Accepted choice sets one bit: Marketing 1, Support 2, ProductEnhancement 4. For
    /// example, Marketing and ProductEnhancement Accepted with Support Rejected gives 1 | 4 = 5.
    /// </summary>
    public uint GetBits()
    {
      uint p = (Marketing == ProcessingPermissionValue.Accepted ? 1u : 0u)
              | (Support == ProcessingPermissionValue.Accepted ? 2u : 0u)
              | (ProductEnhancement == ProcessingPermissionValue.Accepted ? 4u : 0u);
      return p;
    }

    /// <summary>
    /// Compares only the three choices, and casts the argument without a type check.
    /// </summary>
    public override bool Equals(object obj)
    {
      var o = (ProcessingPermissions)obj;
      return Marketing == o.Marketing
        && Support == o.Support
        && ProductEnhancement == o.ProductEnhancement;
    }
  }
}
