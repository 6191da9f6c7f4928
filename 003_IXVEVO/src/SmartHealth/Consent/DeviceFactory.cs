/*
 * Builds a consent rule of the requested kind by reading the whole config JSON and deserializing
 * the matching section under SmartHealth.Configuration.Consent into that rule's class. A missing
 * Latm, OldModel or NewGen section leaves the token null, so ToString throws; the failure is
 * logged with the type and rethrown with its stack intact, and the caller decides what to skip.
 * Only the BuildIDNPIYear kind falls back to a rule built with its own defaults when its section
 * is absent.
 */
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    internal class DeviceFactory
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(DeviceFactory));

        public ConsentRule Create(DeviceType type)
        {
            try
            {
                var data = ConfigManager.GetInstance().GetJsonObject();
                switch (type)
                {
                    case DeviceType.LatmDevice:
                        var latamData = data.SelectToken("SmartHealth.Configuration.Consent.Latm");
                        return JsonConvert.DeserializeObject<LatamDeviceRule>(latamData.ToString());
                    case DeviceType.OldDevice:
                        var oldData = data.SelectToken("SmartHealth.Configuration.Consent.OldModel");
                        return JsonConvert.DeserializeObject<OldConsentModelDevices>(oldData.ToString());
                    case DeviceType.NewDevice:
                        var newData = data.SelectToken("SmartHealth.Configuration.Consent.NewGen");
                        return JsonConvert.DeserializeObject<NewGenDeviceRule>(newData.ToString());
                    case DeviceType.BuildIDNPIYear:
                        var buildIdData = data.SelectToken("SmartHealth.Configuration.Consent.BuildIDNPIYear");
                        if (buildIdData == null)
                        {
                            return new BuildIdNpiYearDeviceRule(); // Return rule with defaults
                        }
                        else
                        {
                            return JsonConvert.DeserializeObject<BuildIdNpiYearDeviceRule>(buildIdData.ToString());
                        }
                    default:
                        // Any other DeviceType value throws here, and the catch below logs and
                        // rethrows it.
                        throw new Exception("Invalid type");
                }
            }
            catch (Exception)
            {
                LOG.Debug(string.Format("Exception: Could not create object for the type : {0}", type));
                throw;
            }
        }
    }
}
