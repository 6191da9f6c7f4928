using IXVEVO.Analytics.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IXVEVO.Analytics.Helpers
{
    /// <summary>
    /// Whitelist of app/data-class pairs parsed from cloud config lines of the form
    /// "name,dataClassId,number".
    /// </summary>
    internal sealed class HPAppsHelper
    {
        /// <summary>
        /// Static, so it serializes rebuilds across all instances, not just this one.
        /// </summary>
        private static readonly object _enumerationLock;
        private readonly CloudConfigHelper _cloudConfig;

        private List<HPAppInfo> _hpApps;
        private readonly string _token = string.Empty;
        /// <summary>
        /// Every read of this property rebuilds the list from cloud config, so repeated reads cost
        /// a config read each time.
        /// </summary>
        public ReadOnlyCollection<HPAppInfo> HPApps
        {
            get
            {
                if (this._hpApps == null)
                {
                    this._hpApps = new List<HPAppInfo>();
                }

                this.UpdateHpAppsEnumeration();

                return this._hpApps.AsReadOnly();
            }
        }

        static HPAppsHelper()
        {
            _enumerationLock = new object();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cloudConfig">CloudConfigHelper</param>
        /// <param name="token">token</param>

        public HPAppsHelper(CloudConfigHelper cloudConfig, string token)
        {
            this._cloudConfig = cloudConfig;
            this._token = token;

            this.UpdateHpAppsEnumeration();
        }

        public void Refresh()
        {
            this.UpdateHpAppsEnumeration();
        }

        public IEnumerable<HPAppInfo> FindByAppInfo(string appName, string dataClassId)
        {
            appName = appName?.Trim() ?? string.Empty;
            dataClassId = dataClassId?.Trim() ?? string.Empty;

            if (this._hpApps == null)
            {
                this.UpdateHpAppsEnumeration();
            }

            // Exact, case-sensitive match on the trimmed inputs. Entries missing the first two
            // fields hold null and never match.
            return this._hpApps?.Where(app => app.AppName == appName && app.DataClassId == dataClassId);
        }

        /// <summary>
        /// If whilelist contain appName and dataClassId return ture, otherwise false.
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="dataClassId"></param>
        /// <returns></returns>
        public bool IsValidAppInfo(string appName, string dataClassId)
        {
            var apps = this.FindByAppInfo(appName, dataClassId);

            return apps != null && apps.Count() > 0;
        }

        private void UpdateHpAppsEnumeration()
        {
            lock (_enumerationLock)
            {
                var cloudData = this._cloudConfig?.ReadData<List<string>>(_token) ?? new List<string>();

                // The list is filled first and then replaced, not cleared, so a reader sees the
                // old list or the full new one, and a ReadOnlyCollection handed out earlier keeps
                // the old snapshot.
                var hpApps = new List<HPAppInfo>();

                foreach (var item in cloudData ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // RemoveEmptyEntries shifts fields. In "a,,3" the "3" becomes DataClassId
                        // and the number parses from nothing.
                        var param = item?.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

                        if (param != null && param.Length > 0)
                        {
                            // A missing or non-numeric third field leaves dataSizeMax as 0.
                            _ = int.TryParse(param.ElementAtOrDefault(2), out int dataSizeMax);
                            hpApps.Add(new HPAppInfo(param.ElementAtOrDefault(0), param.ElementAtOrDefault(1), dataSizeMax));
                        }
                    }
                }

                this._hpApps = hpApps;
            }
        }
    }
}
