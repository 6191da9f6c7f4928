/*
 * Wraps FileSystemHelper so that text goes through Crypter's Base64 encoding on write and its
 * decoding on read. Objects are stored as compact JSON in that encoded form. Failures never
 * surface: reads fall back to an empty string and writes return false.
 */
using System;
using System.IO;
using IXVEVO.Analytics.Security;
using Newtonsoft.Json;

namespace IXVEVO.Analytics.Helpers.IO
{
    internal sealed class EncodedFileSystem : FileSystemHelper
    {
        public EncodedFileSystem(string fileFullName) : base(fileFullName)
        {
        }

        public EncodedFileSystem(FileInfo fileInfo) : base(fileInfo)
        {
        }

        public override string ReadAllText()
        {
            try
            {
                string content = base.ReadAllText();

                // Any read or decode failure is caught below, so a missing or undecodable file
                // reads as an empty string.
                return Crypter.Base64Decode(content);
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        public override bool CreateOrUpdate(string content)
        {
            try
            {
                // Null or empty content writes nothing and returns false.
                if (!string.IsNullOrEmpty(content))
                {
                    content = Crypter.Base64Encode(content);
                    return base.CreateOrUpdate(content);
                }
            }
            catch (Exception e)
            {
                // ignored
            }
            return false;
        }
        public override bool CreateOrUpdate<T>(T data)
        {
            try
            {
                var jsonSeri = new JsonSerializerSettings();
                jsonSeri.Formatting = Newtonsoft.Json.Formatting.None;
                jsonSeri.NullValueHandling = NullValueHandling.Ignore;

                // Null-valued members are dropped and no indentation is added. The JSON then goes
                // through the string overload above to be encoded and written.
                return CreateOrUpdate(JsonConvert.SerializeObject(data, jsonSeri));
            }
            catch (Exception e)
            {
                // ignored
            }
            return false;
        }
    }
}
