using System;
using System.Globalization;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// Help manager one shot time checks: the time since the last check in the timing(hours) and the next time one can check again.
    /// </summary>
    internal class UpdateCheckTiming
    {

        #region Members

        private static readonly ILog LOG = LogManager.GetLogger(typeof(UpdateCheckTiming));

        public static readonly string SERVICES_SCAN_KEYPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\IXVEVO Services Scan";
        public static readonly string ONESHOT_SUFFIX_UPDATE_CHECK_NEXTIME_VALUE = "UpdateCheckNextTimeAllowed";
        public static readonly string UPDATE_INTERVAL_VALUE = "UpdateCheckInterval";
        public static readonly string ONESHOT_SUFFIX_CLIENT_VERSION_VALUE = "ClientVersion";

        /// <summary>
        ///        O (lower case): Round-trip date/time pattern. That means you would get something like yyyy-MM-ddTHH:mm:ss.fffffffZ.
        /// </summary>
        public static readonly string DateTimeFormat = "O";

        /// <summary>
        /// constant of default value
        /// </summary>
        public static int DEFAULT_UPDATE_INTERVAL = 168;

        private String oneShotName;

        public String OneShotUpdateCheckNextTimeValue
        {
            get { return this.oneShotName + ONESHOT_SUFFIX_UPDATE_CHECK_NEXTIME_VALUE; }
        }

        public String OneShotClientVersionValue
        {
            get { return this.oneShotName + ONESHOT_SUFFIX_CLIENT_VERSION_VALUE; }
        }

        /// <summary>
        /// 7 days
        /// </summary>
        private TimeSpan defaultCoolDownPeriod = new TimeSpan(7 * 24, 0, 0);
        #endregion

        public UpdateCheckTiming(String name)
        {
            this.oneShotName = name;
        }

        /// <summary>
        /// Write the next time allowed.
        /// </summary>
        public void WriteNextAllowedTime()
        {
            // The stored interval is already clamped to at least 24, so 24 exactly (including any
            // smaller stored value) takes the 7-day default, while 25 and up are used as given,
            // e.g. 48 gives a next time two days from now.
            int updateCheckInterval = GetUpdateCheckInterval();

            string nextTimeString = string.Empty;
            if (updateCheckInterval > 24)
            {
                nextTimeString = GenerateNextTimeAllowed(new TimeSpan(updateCheckInterval, 0, 0));
            }
            else
            {
                nextTimeString = GenerateNextTimeAllowed(defaultCoolDownPeriod);
            }
    
            // A failed write leaves the previous next-allowed time in place; the error is logged
            // and not rethrown.
            try
            {
                Registry.SetValue(SERVICES_SCAN_KEYPATH, this.OneShotUpdateCheckNextTimeValue, nextTimeString);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to write next time allowed");
                LOG.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Write client update current version to registry
        /// </summary>
        public void WriteCurrentOneShotVersion(string currentVersion)
        {
            try
            {
                Registry.SetValue(SERVICES_SCAN_KEYPATH, this.OneShotClientVersionValue, currentVersion);
                LOG.Info("Current one shot version written to registry:" + currentVersion);
            }
            catch (Exception ex)
            {
                LOG.Warn("Warning, unable to write client version:" + ex);
            }
        }

        /// <summary>
        /// Generate a date / time for one more one shot check.
        /// </summary>
        public string GenerateNextTimeAllowed()
        {
            return this.GenerateNextTimeAllowed(defaultCoolDownPeriod);
        }

        /// <summary>
        /// Generate a date / time for cloud services check
        /// </summary>
        /// <param name="coolDownPeriod">the time span from now</param>
        public string GenerateNextTimeAllowed(TimeSpan coolDownPeriod)
        {

            // Why are we decorating with DateTimeFormat:  
            //  this guarnatees a standard delimted round trip date / time pattern is used by all languages, locales
            //  and helps with other queries with registry time compares

            return (DateTime.UtcNow + coolDownPeriod).ToString(UpdateCheckTiming.DateTimeFormat);
        }

        /// <summary>
        /// Compare teh cloud version string with the current version reported in the registry:
        /// Compare cloud version string to what we had written to the registry previously.
        /// If the cloud version string is newer, this will indicate we should do a one shot. This will set the oneShot flag.
        /// If there's an error, be robust, and just assume we're current.
        /// 
        /// </summary>
        /// <param name="versionFromCloud">The imaginative version number from the cloud.</param>
        /// <returns>A value of true indicates that the cloud value is newer than what we have reported in the registry.</returns>
        public bool IsNewerVersion(string versionFromCloud)
        {
            try
            {

                // A missing value yields an empty string, which Version cannot parse, so the catch
                // returns false and no update is allowed until a client version has been written.
                string clientVersion = (string) Registry.GetValue(SERVICES_SCAN_KEYPATH, this.OneShotClientVersionValue, string.Empty);

                // Both strings must have two to four numeric parts; "1.2" and "1.2.0" compare as
                // different, with the shorter one lower.
                Version storedClientVersion = new Version(clientVersion);

                Version cloudVersion = new Version(versionFromCloud);

                if (cloudVersion > storedClientVersion)
                {
                    LOG.Info("Cloud version newer, allowing client update.");

                    return true;
                }
            }
            catch (Exception)
            {
                // Any read, cast or parse failure counts as "not newer", so errors never trigger
                // an update.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Read the next time allowed.
        /// </summary>
        public DateTime ReadNextTimeAllowed()
        {
            try
            {
                // Be careful reading a string here!  If you first get an integer, the behavior is to win the cast operator, and you'll get the Unicode of the
                // first character!
                string stored_value = Registry.GetValue(SERVICES_SCAN_KEYPATH, this.OneShotUpdateCheckNextTimeValue, string.Empty).ToString();

                // RoundtripKind keeps the UTC kind written by GenerateNextTimeAllowed, so the
                // comparison against DateTime.UtcNow is not shifted by the local offset.
                return DateTime.Parse(stored_value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch (Exception)
            {
                // MinValue makes NextTimeHasPassed return true, so a missing or unreadable value
                // allows a check right away.
                return DateTime.MinValue;
            }
        }

        #region UpdateCheckInterval
        /// <summary>
        /// Get update check Interval. The value should >= 24 hours. Otherwise, return default value
        /// </summary>
        public static int GetUpdateCheckInterval()
        {
            try
            {
                // The cast throws if the value is stored as anything other than a DWORD, which
                // falls through to the 168-hour default.
                int result = (int)Registry.GetValue(SERVICES_SCAN_KEYPATH, UPDATE_INTERVAL_VALUE, DEFAULT_UPDATE_INTERVAL);
                // Values below 24, including zero and negatives, are raised to 24.
                return result > 24 ? result : 24;
            }
            catch (Exception)
            {
                return DEFAULT_UPDATE_INTERVAL;
            }
        }

        /// <summary>
        /// Set update check interval.
        /// </summary>
        /// <param name="value">the value>24</param>
        public static void SetUpdateCheckInterval(int value = 168)
        {
            try
            {
                // The same floor of 24 hours is applied on write, so the stored interval is never
                // below a day.
                Registry.SetValue(SERVICES_SCAN_KEYPATH, UPDATE_INTERVAL_VALUE, value > 24 ? value : 24);
            }
            catch (Exception)
            {
                LOG.Error("Could not set one shot update check interval");
            }
        }
        #endregion  UpdateCheckInterval

        #region oneshot cloud client version 
        public string GetCurrentVersionFromRegistry()
        {
            try
            {
                // A non-string value makes the cast throw, which returns an empty string like a
                // missing value.
                return (string)Registry.GetValue(SERVICES_SCAN_KEYPATH, this.OneShotClientVersionValue, string.Empty);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public void SetCurrentVersion(string versionToWrite)
        {
            try
            {
                Registry.SetValue(SERVICES_SCAN_KEYPATH, this.OneShotClientVersionValue, versionToWrite);
            }
            catch (Exception)
            {
                LOG.Error("Could not set one shot update current version");
            }

        }

        #endregion oneshot cloud client version

        /// <summary>
        /// compare current timestamp with the next allowed time stored in the registry.
        /// </summary>
        /// <returns>whether current time is at or past the next allowed time</returns>
        public bool NextTimeHasPassed()
        {
            return NextTimeHasPassed(this.ReadNextTimeAllowed());
        }

        public bool NextTimeHasPassed(string dateTimeString)
        {
            try
            {
                return NextTimeHasPassed(dateTimeString, DateTime.UtcNow);
            }
            catch (Exception)
            {
                // Parse failures are already caught below, so this only covers unexpected errors;
                // both treat a bad stored time as passed.
                return true;
            }
        }

        public bool NextTimeHasPassed(string dateTimeString, DateTime currentTime)
        {
            try
            {
                return NextTimeHasPassed(DateTime.Parse(dateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), currentTime);
            }
            catch (Exception)
            {
                return true;
            }
        }

        public bool NextTimeHasPassed(DateTime nextTimeAllowed)
        {
            return this.NextTimeHasPassed(nextTimeAllowed, DateTime.UtcNow);
        }

        public bool NextTimeHasPassed(DateTime nextTimeAllowed, DateTime currentTime)
        {
            // Equal times count as passed. Both values should be UTC; a local currentTime is
            // compared by ticks alone, without converting.
            return currentTime >= nextTimeAllowed;
        }
    }
}
