/*
 * Uses reflection to check string properties marked with DataClassFieldInfo against a varchar(n)
 * type declaration. ValidateMetaData works on a type and only checks that each such property has a
 * well-formed type. ValidateEventInstance works on an object and also enforces nullability and the
 * declared length. Only public instance properties declared on the concrete type itself are
 * examined, so inherited ones are skipped.
 */
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Exceptions;
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IXVEVO.Analytics.Helpers
{
    internal static class DataClassValidators
    {
        /// <summary>
        /// An instance whose type has not passed ValidateMetaData can fail here with a
        /// FormatException instead. If Type contains no varchar(n), Groups[1].Value is empty and
        /// int.Parse rejects it.
        /// </summary>
        public static void ValidateEventInstance(BaseDataClass analyticsEvent)
        {
            var publicProperties = analyticsEvent.GetType().GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            var decoratedProperties = publicProperties.Where(p => p.GetCustomAttribute(typeof(DataClassFieldInfo)) != null);
            // only look at properties for strings
            var stringProperties = decoratedProperties.Where(p => p.PropertyType == typeof(string));
            foreach (var prop in stringProperties)
            {
                var fieldInfo = prop.GetCustomAttribute(typeof(DataClassFieldInfo)) as DataClassFieldInfo;
                if (fieldInfo.Type == null)
                {
                    throw new StringTypeNotSpecifiedException("The string field " + fieldInfo.Name + " in " + analyticsEvent.GetType().FullName + " does not have a Type specified in its DataClassFieldInfo");
                }
                if (!fieldInfo.Nullable && prop.GetValue(analyticsEvent) == null)
                {
                    throw new ArgumentNullException("The string property " + prop.Name + " in " + analyticsEvent.GetType().FullName + " cannot be null");
                }
                // sizes put in database: varchar(10)
                var value = fieldInfo.Type;
                // The match is not anchored, so "nvarchar(20)" also yields 20. A number beyond the
                // int range makes int.Parse throw OverflowException.
                var maxSizeString = Regex.Match(value, @"varchar\(([0-9]+)\)").Groups[1].Value;
                var maxSize = int.Parse(maxSizeString);
                // A null value in a nullable field counts as length 0. With varchar(10), an
                // 11-character string throws and a 10-character one passes.
                var actualSize = (prop.GetValue(analyticsEvent) ?? "").ToString().Length;
                if (actualSize > maxSize)
                {
                    throw new StringTooLongException("The string property " + prop.Name + " in " + analyticsEvent.GetType().FullName + " is set to a value greater than its specified maximum");
                }
            }
        }

        public static void ValidateMetaData(Type analyticsObjectType)
        {
            var publicProperties = analyticsObjectType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            var decoratedProperties = publicProperties.Where(p => p.GetCustomAttribute(typeof(DataClassFieldInfo)) != null);
            // only look at properties for strings
            var stringProperties = decoratedProperties.Where(p => p.PropertyType == typeof(string));
            foreach (var prop in stringProperties)
            {
                var fieldInfo = prop.GetCustomAttribute(typeof(DataClassFieldInfo)) as DataClassFieldInfo;
                if (fieldInfo.Type == null)
                {
                    throw new StringTypeNotSpecifiedException("The string field " + fieldInfo.Name + " in " + analyticsObjectType.FullName + " does not have a Type specified in its DataClassFieldInfo");
                }
                // sizes put in database: varchar(10)
                var value = fieldInfo.Type;
                // Only checks that a varchar(n) pattern appears somewhere in Type, so surrounding
                // text is still accepted.
                var isCorrectFormat = Regex.IsMatch(value, @"varchar\(([0-9]+)\)");
                if (!isCorrectFormat)
                {
                    throw new StringTypeInvalidException("The string field " + fieldInfo.Name + " in " + analyticsObjectType.FullName + " does not have a valid Type specified");
                }
            }
        }
    }
}
