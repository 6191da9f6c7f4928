/*
 * Holds the three document addresses used for consent and moves them to and from JSON with
 * DataContractJsonSerializer. The DataMember names on the private fields set the JSON keys, so
 * "privacyurl", "warrantyurl" and "telemetryurl" are read and written, not the C# names. FromJson
 * builds an instance from a UTF-8 string and gives null on any failure, while ToJson writes the
 * current values back under the same keys.
 */
using log4net;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace IXVEVO.Analytics.Consent
{
  [DataContract]
  internal class PrivacyDocuments
  {
    private static readonly ILog LOG = LogManager.GetLogger(typeof(PrivacyDocuments));

    /// <summary>
    /// Changing a Name here changes which JSON key is read and written.
    /// </summary>
    [DataMember(Name = "privacyurl")]
    private string privacyDocumentURL;

    [DataMember(Name = "warrantyurl")]
    private string warrantyDocumentURL;

    [DataMember(Name = "telemetryurl")]
    private string telemetryDocumentURL;

    public string PrivacyDocumentURL
    {
      get => privacyDocumentURL;
      set => privacyDocumentURL = value;
    }

    public string WarrantyDocumentURL
    {
      get => warrantyDocumentURL;
      set => warrantyDocumentURL = value;
    }

    public string TelemetryDocumentURL
    {
      get => telemetryDocumentURL;
      set => telemetryDocumentURL = value;
    }

    public static PrivacyDocuments FromJson(string json)
    {
      try
      {
        // A null json makes GetBytes throw, which the catch below turns into a null result.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var serializer = new DataContractJsonSerializer(typeof(PrivacyDocuments));
        stream.Position = 0;
        var documentInfo = (PrivacyDocuments)serializer.ReadObject(stream);
        return documentInfo;
      }
      catch (Exception e)
      {
        // Only the message is logged, so callers must check for null.
        LOG.Error($"Error Deserializing json: {e.Message}");
        return null;
      }
    }

    public string ToJson()
    {
      var stream = new MemoryStream();
      var serializer = new DataContractJsonSerializer(typeof(PrivacyDocuments));
      serializer.WriteObject(stream, this);
      // Rewinding after the write lets ReadToEnd start at the first byte; without it the result
      // would be empty.
      stream.Position = 0;

      var sr = new StreamReader(stream);
      return sr.ReadToEnd();
    }
  }
}
