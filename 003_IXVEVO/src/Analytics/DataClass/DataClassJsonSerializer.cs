/*
 * Writes one data-class instance as a flat JSON object built by hand. Properties carrying
 * DataClassFieldInfo are sorted by Order, and each becomes a pair keyed by the attribute Id. Null
 * values and empty strings are left out, and an empty string in a non-nullable field throws.
 * GetKeyPairJson formats a single value according to its runtime type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using IXVEVO.Analytics.Helpers;
using System.Web;

namespace IXVEVO.Analytics.DataClass
{
    internal class DataClassJsonSerializer
    {
        public static string ToJson(BaseDataClass dataClass)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            // Only properties marked with DataClassFieldInfo are kept, so the sort always finds
            // the attribute.
            var properties = dataClass.GetType()
                .GetProperties()
                .Where(prop => prop.GetCustomAttribute<DataClassFieldInfo>() != null)
                .OrderBy(prop => ((DataClassFieldInfo)prop.GetCustomAttribute(typeof(DataClassFieldInfo))).Order);

            foreach (var property in properties)
            {
                var attribute = property.GetCustomAttribute(typeof(DataClassFieldInfo)) as DataClassFieldInfo;
                if (attribute == null)
                {
                    continue;
                }
                var key = attribute.Id;
                var value = property.GetValue(dataClass);
                var nullable = attribute.Nullable;

                // A Nullable<T> property counts as nullable even when the attribute says
                // otherwise.
                if (property.PropertyType.GetTypeInfo().IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    nullable = true;
                }

                // For example, a non-nullable string property holding "" throws here, while the
                // same property marked Nullable passes on to the check below and is left out of
                // the output.
                if ((property.PropertyType == typeof(String)) && string.IsNullOrEmpty(value as String) && (!nullable))
                {
                    throw new ArgumentException($"Property {property.Name} cannot be null or empty");
                }

                if (value == null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(String) && string.IsNullOrEmpty(value as String))
                {
                    continue;
                }

                if (property != properties.First())
                {
                    sb.Append(",");
                }

                sb.Append(GetKeyPairJson(key, value));
            }


            sb.Append("}");
            return sb.ToString();
        }

        private static string GetKeyPairJson(string key, object value)
        {

            // Callers skip null values before calling, so reaching here with null is an error.
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            // The key is inserted without escaping; only string values go through
            // JsonHelper.Escape.
            String fieldString = "\"" + key + "\":";
            if (value is String)
            {
                fieldString += ("\"" + JsonHelper.Escape((string)value) + "\"");
            }
            else if (value is DateTime)
            {
                DateTime eventTime = (DateTime)value;
                // The time is written as stored, with no UTC conversion and no zone marker;
                // BaseDataClass fills DateTime with local time.
                fieldString += "\"" + eventTime.ToString("yyyyMMddTHHmmss", DateTimeFormatInfo.InvariantInfo) + "\"";
            }

            else if (value is Enum)
            {
                // Enum values are written as their member name in quotes, matching the varchar
                // type the schema serializer gives enums.
                fieldString += "\"" + value.ToString() + "\"";
            }
            else if (value is bool)
            {
                // Lowercasing yields JSON true or false. Other non-string values are written in
                // the invariant culture, so numbers keep a dot as decimal separator.
                fieldString += value.ToString().ToLower();
            }
            else
            {
                fieldString += Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return fieldString;
        }
    }
}
