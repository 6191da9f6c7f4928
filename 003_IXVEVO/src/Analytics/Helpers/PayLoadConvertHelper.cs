/*
 * Turns a session and a list of data-class events into the JSON payload text, keeping only the
 * events the whitelist allows. Each event is serialised and wrapped as {"<data class id>":<event
 * json>}, and the entries are joined into a data array. The session, with its duration recomputed
 * on every call, is placed beside that array, giving
 * {"events":[{"appsession":{...},"data":[...]}]}. The whitelist applies only to Web and Auto
 * emitters and is skipped entirely when TA_ENV is "stable".
 */
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Emitters;
using IXVEVO.Analytics.Model;
using IXVEVO.Analytics.Session;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace IXVEVO.Analytics.Helpers
{
    internal sealed class PayLoadConvertHelper
    {
        /// <summary>
        /// Emitter types whose events are checked against the whitelist. Events for any other
        /// emitter type are always kept.
        /// </summary>
        private static readonly DataEmitterType[] _enableEmitterForHpApps;
        private readonly AppSession _appSession;
        private readonly IEnumerable<HPAppInfo> _hpApps;
        private readonly DataEmitterType _emitterType;
        private readonly EnvVariableHelper _envHelper;

        static PayLoadConvertHelper()
        {
            _enableEmitterForHpApps = new DataEmitterType[]
            {
                DataEmitterType.Web,
                DataEmitterType.Auto
            };
        }

        internal PayLoadConvertHelper(AppSession appSession, DataEmitterType emitterType)
            : this(appSession, emitterType, null)
        {
        }

        internal PayLoadConvertHelper(AppSession appSession, DataEmitterType emitterType, IEnumerable<HPAppInfo> hpApps)
        {
            this._appSession = appSession;
            // A null list becomes empty. For Web or Auto emitters, every event is then rejected
            // unless TA_ENV is "stable".
            this._hpApps = hpApps ?? new List<HPAppInfo>();
            this._emitterType = emitterType;
            this._envHelper = new EnvVariableHelper();
        }

        public string ConvertToPayload(List<BaseDataClass> dcEvents)
        {
            var filteredDataEvents = this.FilterWhitelistedHpAppsData(dcEvents);
            var payload = new StringBuilder();

            // When nothing passes the filter, the result is an empty string rather than an events
            // object with an empty data array.
            if (filteredDataEvents != null && filteredDataEvents.Count > 0)
            {
                payload.Append("{\"events\":[{");
                payload.Append(GetAppSession());
                payload.Append(",\"data\":[" + string.Join(",", filteredDataEvents) + "]");
                payload.Append("}]}");
            }

            return payload.ToString();
        }

        public string ConvertToPayload(List<BaseDataClass> dcEvents, IEnumerable<string> failedEvents)
        {
            var filteredDataEvents = this.FilterWhitelistedHpAppsData(dcEvents);
            var payload = new StringBuilder();

            // Failed events are added unfiltered and unchanged, after the newly filtered ones.
            // They therefore appear in the data array exactly as they were passed in.
            if (failedEvents != null && failedEvents.Count() > 0)
            {
                if (filteredDataEvents == null)
                {
                    filteredDataEvents = new List<string>();
                }

                filteredDataEvents.AddRange(failedEvents);
            }

            if (filteredDataEvents != null && filteredDataEvents.Count > 0)
            {
                payload.Append("{\"events\":[{");
                payload.Append(GetAppSession());
                payload.Append(",\"data\":[" + string.Join(",", filteredDataEvents) + "]");
                payload.Append("}]}");
            }

            return payload.ToString();
        }

        internal (string DataTypeJson, DataClassInfo dataClassInfo) ConvertMetaDataToJson(Type dataClassType)
        {
            // Tuple elements are evaluated left to right, so DataClassInfo is read only after
            // ToJson has run for this type.
            return (DataClassTypeJsonSerializer.ToJson(dataClassType), DataClassTypeJsonSerializer.DataClassInfo);
        }

        internal DataClassInfo GetClassInfo(Type dataClassType)
        {
            // Reads the DataClassInfo attribute from the type. A type without the attribute gives
            // null.
            return (DataClassInfo)dataClassType.GetTypeInfo().GetCustomAttribute(typeof(DataClassInfo));
        }

        private string GetAppSession()
        {
            if (this._appSession.CustomSessionEndTime != null)
            {
                // Example: a session that started at 10:00:00 with a custom end of 10:05:30 gets
                // 330 seconds. Without a custom end the current time is used, so repeated payloads
                // show a growing duration. The value is written into the shared session object.
                this._appSession.SessionDuration = (int)((TimeSpan)(this._appSession.CustomSessionEndTime - this._appSession.DateTime)).TotalSeconds;
            }
            else
            {
                this._appSession.SessionDuration = (int)(DateTime.Now - this._appSession.DateTime).TotalSeconds;
            }

            return "\"appsession\":" + DataClassJsonSerializer.ToJson(this._appSession);
        }

        private List<string> FilterWhitelistedHpAppsData(List<BaseDataClass> dcEvents)
        {
            var filteredDataEvents = new List<string>();

            foreach (var evt in dcEvents ?? Enumerable.Empty<BaseDataClass>())
            {
                var dataClassInfo = this.GetClassInfo(evt.GetType());

                if (this.IsValidAppInfo(this._appSession.AppName, dataClassInfo.Id))
                {
                    var dataJson = DataClassJsonSerializer.ToJson(evt);
                    var classInfo = this.GetClassInfo(evt.GetType());

                    filteredDataEvents.Add("{\"" + classInfo.Id + "\":" + dataJson + "}");
                }
            }

            return filteredDataEvents;
        }

        /// <summary>
        /// Checks if the data class of the app is allowed by the IXVEVO Apps whitelist.
        /// In the stable environment every data class is allowed.
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="dataClassId"></param>
        /// <returns></returns>
        private bool IsValidAppInfo(string appName, string dataClassId)
        {

            string enableEnv = this._envHelper.GetEnvironmentVariable("TA_ENV");
            // ToLower makes the comparison case-insensitive, so "Stable" and "STABLE" also let
            // every event through.
            if (enableEnv.ToLower().Equals("stable"))
            {
                return true;
            }
            appName = appName?.Trim() ?? string.Empty;
            dataClassId = dataClassId?.Trim() ?? string.Empty;

            // If emitter is not Web or Auto, the whitelist doesn't apply, so it's valid.
            if (!_enableEmitterForHpApps.Contains(this._emitterType))
            {
                return true;
            }

            // Only the input name is trimmed, and whitelist names are compared exactly as they are
            // stored.
            var apps = this._hpApps?.Where(app => app.AppName == appName);

            // If the app is not in the whitelist, it's not valid.
            if (apps == null || apps.Count() == 0)
            {
                return false;
            }

            // 7.51 dataClassId is for AppSession.
            if (dataClassId == "7.51")
            {
                return true;
            }

            // Passes only if some whitelist entry for this app lists exactly this data class id.
            var result = apps.Where(app => app.DataClassId == dataClassId);

            return result != null && result.Count() > 0;
        }
    }
}
