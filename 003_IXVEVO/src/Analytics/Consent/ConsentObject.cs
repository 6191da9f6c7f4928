/*
 * Holds the device consent record in the shape the emitter stores on disk, with each field bound
 * to its JSON key by the DataMember name. These readonly fields get their values from FromJson,
 * where DataContractJsonSerializer reads UTF-8 JSON and parses the timestamp with the same pattern
 * the writer uses. The internal hash, consent id, app id and scope travel with the public consent
 * fields.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Newtonsoft.Json;
using System.Globalization;

namespace IXVEVO.Analytics.Consent
{
    [DataContract]
    internal class ConsentObject
    {
        /// <summary>
        /// Both writing the timestamp and parsing it in FromJson use this pattern, so the two must
        /// stay in step; T and Z are copied as literal characters.
        /// </summary>
        public static readonly string DateTimeFormatString = @"yyyyMMddTHHmmssZ";
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConsentObject));

        [DataMember(Name = "device_serial_number")]
        public readonly string DeviceSerialNumber;

        [DataMember(Name = "timestamp")]
        public readonly DateTime Timestamp;

        [DataMember(Name = "country_code")]
        public readonly string CountryCode;

        [DataMember(Name = "process_data")]
        public readonly bool ProcessData;

        [DataMember(Name = "managed")]
        public readonly bool Managed;

        [DataMember(Name = "tenant")]
        public readonly string Tenant;

        [DataMember(Name = "consent_source")]
        public readonly string ConsentSource;

        [DataMember(Name = "hash")]
        internal readonly string Hash;

        [DataMember(Name = "privacy_documents")]
        public readonly PrivacyDocuments PrivacyDocuments;

        [DataMember(Name = "processing_permissions")]
        public readonly ProcessingPermissions ProcessingPermissions;

        [DataMember(Name = "consent_id")]
        internal readonly string ConsentId;

        [DataMember(Name = "appid")]
        internal readonly string AppId;

        [DataMember(Name = "cnstscope")]
        internal readonly string ConsentScope;

        /// <summary>
        /// Any failure, such as malformed JSON or a timestamp in another pattern, is logged with
        /// its message and gives null rather than throwing.
        /// </summary>
        public static ConsentObject FromJson(string json)
        {
            try
            {
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ConsentObject), new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new DateTimeFormat(DateTimeFormatString, CultureInfo.InvariantCulture)

                });
                stream.Position = 0;
                return (ConsentObject)serializer.ReadObject(stream);
            }
            catch (Exception e)
            {
                LOG.Error("Error Deserializing json: " + e.Message);
                return null;
            }

        }
    }
}
