/*
 * Describes a data-class type, not an instance, as a JSON schema. DataClassInfo supplies the name,
 * id and version, and each field-tagged property becomes a DataClassField with its id, name, type
 * string and nullability. ToJson checks that the type derives from BaseDataClass, builds the
 * DataClassMetadata, records the class info in the static DataClassInfo property and serializes
 * the metadata with DataContractJsonSerializer. V and DT, which every BaseDataClass carries, are
 * left out of the field list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using IXVEVO.Analytics.Exceptions;

namespace IXVEVO.Analytics.DataClass
{
    internal class DataClassTypeJsonSerializer
    {
        /// <summary>
        /// Shared static state holding the class info from the latest ToJson call; it is set only
        /// after field generation succeeds, so a call that throws leaves the previous value in
        /// place.
        /// </summary>
        public static DataClassInfo DataClassInfo
        {
            get; private set;
        }

        public static string ToJson(Type dataClassType)
        {
            if (!dataClassType.GetTypeInfo().IsSubclassOf(typeof(BaseDataClass))) throw new ArgumentException("dataClassType needs to be a subclass of type BaseDataClass");

            var classInfo = DataClassTypeJsonSerializer.GetClassInfo(dataClassType);

            var dataClassMetadata = new DataClassMetadata(classInfo.Name, classInfo.Id, classInfo.Version);

            dataClassMetadata.Fields = DataClassTypeJsonSerializer.GenerateFields(dataClassType);

            DataClassInfo = classInfo;
            return DataClassTypeJsonSerializer.GenerateJson(dataClassMetadata);
        }

        private static DataClassInfo GetClassInfo(Type dataClassType)
        {
            return dataClassType.GetTypeInfo().GetCustomAttribute(typeof(DataClassInfo)) as DataClassInfo;
        }

        private static IList<DataClassField> GenerateFields(Type dataClassType)
        {

            var dataClassFields = new List<DataClassField>();
            foreach (var property in dataClassType.GetProperties().Where(prop => prop.GetType().GetTypeInfo().GetCustomAttributes<DataClassFieldInfo>() != null))
            {
                // Properties without DataClassFieldInfo give null here and are skipped, as are the
                // V and DT fields inherited from BaseDataClass.
                var attribute = property.GetCustomAttribute(typeof(DataClassFieldInfo), true) as DataClassFieldInfo;
                if (attribute == null || InSkipList(attribute.Id))
                {
                    continue;
                }

                var id = attribute.Id;
                // An empty attribute Name falls back to the property name, and an empty Type falls
                // back to ParseType on the property type.
                var name = string.IsNullOrEmpty(attribute.Name) ? property.Name : attribute.Name;
                var type = string.IsNullOrEmpty(attribute.Type) ? DataClassTypeJsonSerializer.ParseType(property.PropertyType) : attribute.Type;
                var nullable = attribute.Nullable;

                if (property.PropertyType.GetTypeInfo().IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    nullable = true;
                }

                var field = new DataClassField
                {
                    Id = id,
                    Name = name,
                    Type = type,
                    Nullable = nullable ? "true" : "false"
                };

                dataClassFields.Add(field);
            }

            return dataClassFields;
        }

        /// <summary>
        /// V and DT are the ids BaseDataClass gives Version and DateTime.
        /// </summary>
        private static bool InSkipList(string name)
        {
            bool result = false;
            if (name == "V" || name == "DT") result = true;
            return result;
        }

        /// <summary>
        /// Maps a CLR type to a schema type name. Float and double both map to double, enums get a
        /// varchar wide enough for their longest member name, and every other type, strings
        /// included, maps to varchar(32).
        /// </summary>
        private static string ParseType(Type propertyType)
        {
            if (propertyType == typeof(int) || propertyType == typeof(int?))
            {
                return "integer";
            }
            if (propertyType == typeof(long) || propertyType == typeof(long?))
            {
                return "long";
            }
            if (propertyType == typeof(float) || propertyType == typeof(float?))
            {
                return "double";
            }
            if (propertyType == typeof(double) || propertyType == typeof(double?))
            {
                return "double";
            }
            if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
            {
                return "datetime";
            }
            if (propertyType == typeof(uint) || propertyType == typeof(uint?))
            {
                return "uint32";

            }
            if (propertyType == typeof(ulong) || propertyType == typeof(ulong?))
            {
                return "uint64";
            }
            if (propertyType.GetTypeInfo().IsEnum)
            {
                // The longest member name length is rounded up to a power of two. A longest name
                // of 5 characters gives log2 5 ≈ 2.32, ceiling 3, so varchar(8); 200 gives 256;
                // 257 would give 512 and throw.
                int maxMemberlength = 0;
                foreach (var enumMember in Enum.GetValues(propertyType))
                {
                    var currentLength = enumMember.ToString().Length;
                    if (currentLength > maxMemberlength) { maxMemberlength = currentLength; }
                }
                // round to closest power of 2
                maxMemberlength = (int)Math.Pow(2, Math.Ceiling(Math.Log(maxMemberlength) / Math.Log(2)));

                if (maxMemberlength > 256)
                {
                    throw new EnumTooLongException($"Length of maximum enum member in {propertyType} cannot exceed 256");
                }

                return $"varchar({maxMemberlength})";
            }

            return "varchar(32)";
        }

        private static string GenerateJson(object obj)
        {
            // EmitTypeInformation.Never keeps the serializer from adding a __type member to the
            // output.
            var settings = new DataContractJsonSerializerSettings();
            settings.EmitTypeInformation = EmitTypeInformation.Never;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType(), settings);
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    // DataContractJsonSerializer writes forward slashes as \/ and backslashes as
                    // \\; these replacements turn them back into / and a single backslash.
                    var str = sr.ReadToEnd().Replace("\\\\", "\\").Replace("\\/", "/");
                    return str;
                }
            }
        }
    }
}
