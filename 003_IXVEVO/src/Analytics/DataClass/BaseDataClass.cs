/*
 * Base for telemetry records; its constructor copies Version from the runtime subclass's
 * DataClassInfo, throwing when that attribute is absent, and stamps the local time.
 */
using System;
using System.Reflection;

namespace IXVEVO.Analytics.DataClass
{
    internal abstract class BaseDataClass
    {
        /// <summary>
        /// Negative orders put V and DT first in DataClassJsonSerializer output.
        /// </summary>
        [DataClassFieldInfo("V", Order = -2)]
        public string Version { get; private set; }

        [DataClassFieldInfo("DT", Order = -1)]
        public DateTime DateTime { get; set; }

        public BaseDataClass()
        {
            var attr = this.GetType().GetTypeInfo().GetCustomAttribute(typeof(DataClassInfo)) as DataClassInfo;
            if (attr == null)
            {
                throw new Exception("DataClassInfo not defined for the derived class");
            }
            Version = attr.Version;

            DateTime = DateTime.Now;
        }
    }
}
