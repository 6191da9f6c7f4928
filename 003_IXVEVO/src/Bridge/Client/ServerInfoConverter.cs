using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// This class is needed to properly convert objects which are sent from the bridge server.
    /// The type ServerInfo is normally serialized as a dictionary, and needs to be
    /// translated to the ServerInfo type.
    /// </summary>
    internal class ServerInfoConverter : JsonConverter
    {
        /// <summary>
        /// Key under which the server sends its version
        /// </summary>
        private const string VersionKey = "Version";

        /// <summary>
        /// Error message used when the incoming json cannot be converted
        /// </summary>
        public const string NotSupportedException = "ServerInfoConverter can only convert json objects to type ServerInfo";

        /// <summary>
        /// Serialization back to json not implemented.
        /// We don't need to send back a server info message.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // CanWrite returns false, so the serializer does not call this method and writes
            // ServerInfo with its default handling instead.
            throw new NotImplementedException("WriteJson not implemented");
        }

        /// <summary>
        /// Converts the incoming json to a ServerInfo object.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Create an object of that type, to be populated later
            ServerInfo result = new ServerInfo();

            // If we have a Json object and we can convert it
            if (reader.TokenType == JsonToken.StartObject && CanConvert(objectType))
            {
                // Return the object being parsed in as a dictionary
                Dictionary<string, string> data = serializer
                    .Deserialize<Dictionary<string, string>>(reader);

                // If we find the version key, create our ServerInfo result.
                if (data.TryGetValue(VersionKey, out string version))

                {
                    // The key match is case-sensitive and other keys are ignored. Without a
                    // "Version" entry the parameterless ServerInfo is returned. Every value must
                    // read as a string, so a nested object or array makes the Deserialize call
                    // above throw.
                    result = new ServerInfo(version);
                }
            }
            else
            {
                // Throw an exception if something weird is read
                throw new Exception(NotSupportedException);
            }

            // Return the finished object
            return result;
        }

        /// <summary>
        /// Don't allow serializing back to JSON for now
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Only ServerInfo objects use this converter
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            // Only the exact type matches, not subclasses. ReadJson also calls this, so a JSON
            // null or any non-object token throws rather than returning null.
            return objectType == typeof(ServerInfo);
        }
    }
}
