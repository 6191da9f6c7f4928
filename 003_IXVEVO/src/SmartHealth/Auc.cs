/*
 * Tracks, for each named oneshot, when it may next run and which client version it last recorded.
 * Both are stored as values under one HKLM registry key, with value names prefixed by the oneshot
 * name. WriteNextAllowedTime stamps a UTC round-trip timestamp, ReadNextTimeAllowed parses it
 * back, and NextTimeHasPassed compares it with the current UTC time. If nothing has been stamped
 * yet, the read yields DateTime.MinValue and the check passes. Registry and parse failures are
 * caught and turned into fallback values instead of being thrown.
 */
using Microsoft.Win32;
using System.Globalization;
using log4net;
using System;

namespace IXVEVO.SmartHealth
{
    class auc
    {
        private readonly string oneShotName;

        public static readonly string SERVICES_SCAN_KEYPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\IXVEVO Services Scan";

        public static readonly string ONESHOT_SUFFIX_UPDATE_CHECK_NEXTIME_VALUE = "UpdateCheckNextTimeAllowed";
        /// <summary>
        /// The value name is the oneshot name followed by the suffix, so each oneshot keeps its own
        /// timestamp under the shared key.
        /// </summary>
        public string ONESHOT_UPDATE_CHECK_NEXTIME_VALUE { get { return oneShotName + ONESHOT_SUFFIX_UPDATE_CHECK_NEXTIME_VALUE; } }

        public static readonly string UPDATE_INTERVAL_VALUE = "UpdateCheckInterval";

        public static readonly string ONESHOT_SUFFIX_CLIENT_VERSION_VALUE = "ClientVersion";
        public string ONESHOT_CLIENT_VERSION_VALUE { get { return oneShotName + ONESHOT_SUFFIX_CLIENT_VERSION_VALUE;  } }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(auc));
        /// <summary>
        /// The round-trip format keeps the UTC marker, which ReadNextTimeAllowed relies on when it
        /// parses with RoundtripKind.
        /// </summary>
        public static readonly string DateTimeFormat = "O";

        // default to a week because everything else has a week cooldown
        TimeSpan defaultCoolDownPeriod = new TimeSpan(168, 0, 0);

        public auc(string name)
        {
            oneShotName = name;
        }

        /// <summary>
        /// Stamp next time this oneshot can run
        /// </summary>
        public void WriteNextAllowedTime()
        {
            // read configured value
            int updateIntervalInHours = GetOneshotUpdateCheckInterval();
            string nextTimeAllowed = string.Empty;

            // GetOneshotUpdateCheckInterval never returns less than 24, so only longer intervals
            // are used: 48 gives now plus 48 hours, while 24 (also the result of any read failure)
            // falls back to the 168-hour default.
            if(updateIntervalInHours > 24)
            {
                nextTimeAllowed = GenerateNextTimeAllowed(new TimeSpan(updateIntervalInHours, 0, 0));
            }
            else
            {
                nextTimeAllowed = GenerateNextTimeAllowed(defaultCoolDownPeriod);
            }

            // A failed write is only logged, so any earlier timestamp stays in place.
            try
            {
                Registry.SetValue(SERVICES_SCAN_KEYPATH, ONESHOT_UPDATE_CHECK_NEXTIME_VALUE, nextTimeAllowed);
            }
            catch (Exception error)
            {
                LOG.Error("Unable to write next time allowed");
                LOG.Debug(error.ToString());
            }
        }

        /// <summary>
        /// Stamp current version
        /// </summary>
        public void WriteCurrentOneShotVersion(string currentVersion)
        {
            try
            {
                Registry.SetValue(SERVICES_SCAN_KEYPATH, ONESHOT_CLIENT_VERSION_VALUE, currentVersion);
                LOG.Info("Current one shot version written to registry:" + currentVersion);
            }
            catch (Exception e)
            {
                LOG.Warn("Warning, unable to write client version:" + e);
            }
        }

        public string GenerateNextTimeAllowed()
        {
            // Uses the 168-hour cooldown whatever interval is configured.
            return GenerateNextTimeAllowed(defaultCoolDownPeriod);
        }

        public string GenerateNextTimeAllowed(TimeSpan coolDownPeriod)
        {
            string nextTimeAllowed = (DateTime.UtcNow + coolDownPeriod).ToString(DateTimeFormat);
            return nextTimeAllowed;
        }

        public bool IsNewerVersion(string versionFromCloud)
        {
            // Try to get saved version in registry key
            try
            {
                // A missing key gives null and a missing value gives an empty string; the Version
                // constructor rejects both, and the catch returns false, as it does for an
                // unparseable cloud version.
                System.Version storedClientVersion = new System.Version(
                                                (string)Registry.GetValue(SERVICES_SCAN_KEYPATH,
                                                ONESHOT_CLIENT_VERSION_VALUE,
                                                string.Empty));

                // Equal versions do not count as newer: cloud 2.1.0 against a stored 2.0.5 returns
                // true, and against 2.1.0 returns false.
                if (new System.Version(versionFromCloud) <= storedClientVersion)
                {
                    return false;
                }
                else
                {
                    LOG.Info("Cloud version newer, allowing client update.");
                    return true;
                }
            }
            catch
            {
                // Get version exception
                return false;
            }
        }
        public DateTime ReadNextTimeAllowed()
        {
            try
            {
                // A missing key makes GetValue return null, so ToString throws; a missing value
                // gives an empty string, which Parse rejects; both cases fall through to the
                // return below.
                return DateTime.Parse(Registry.GetValue(SERVICES_SCAN_KEYPATH, ONESHOT_UPDATE_CHECK_NEXTIME_VALUE, string.Empty).ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch
            {
            }
            return DateTime.MinValue; // as a failsafe, this is in the past so the next step should fire immediately
        }

        public int GetOneshotUpdateCheckInterval()
        {
            // default to 1 day
            var defaultValue = 24;
            try
            {
                // The cast throws if the value is not stored as a DWORD, and the catch then
                // returns the 24-hour default.
                int interval = (int)Registry.GetValue(SmartHealthLib.Constants.SERVICES_SCAN_KEYPATH, SmartHealthLib.Constants.CONFIG_UPDATE_FREQUENCY_INTERVAL, defaultValue);
                // Don't allow times below 1 day
                return (interval > 24 ? interval : 24);
            }   
            catch
            {
            }

            return defaultValue;
        }

        public static void SetUpdateCheckInterval(int value = 168)
        {
            try
            {
                // Values of 24 or less are stored as 24, so the stored interval is never below one
                // day.
                Registry.SetValue(SERVICES_SCAN_KEYPATH, UPDATE_INTERVAL_VALUE, value > 24 ? value: 24);
            }
            catch
            {
                LOG.Error("Could not set config update check interval");
            }
        }

        public static int GetUpdateCheckInterval()
        {
            var defaultValue = 24; // Do only every 24 hours
            try
            {
                // Unlike GetOneshotUpdateCheckInterval, this returns the stored value without
                // raising it to 24.
                return (int)Registry.GetValue(SERVICES_SCAN_KEYPATH, UPDATE_INTERVAL_VALUE, defaultValue);
            }
            catch
            {
            }
            return defaultValue;
        }

        public bool NextTimeHasPassed()
        {
            var nextCheckTime = ReadNextTimeAllowed();
            return NextTimeHasPassed(nextCheckTime);
        }

        public bool NextTimeHasPassed(string dateTimeString)
        {
            try
            {
                return NextTimeHasPassed(dateTimeString, DateTime.UtcNow);
            }
            catch
            {
                return true;
            }
        }

        public bool NextTimeHasPassed(string dateTimeString, DateTime currentTime)
        {
            try
            {
                return NextTimeHasPassed(DateTime.Parse(dateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), currentTime);
            }
            catch
            {
                // An unparseable string counts as passed, so bad data allows a run instead of
                // blocking it.
                return true;
            }
        }

        public bool NextTimeHasPassed(DateTime nextTimeAllowed)
        {
            return NextTimeHasPassed(nextTimeAllowed, DateTime.UtcNow);
        }

        public bool NextTimeHasPassed(DateTime nextTimeAllowed, DateTime currentTime)
        {
            // Reaching the exact allowed time counts as passed.
            bool hasPassed = currentTime >= nextTimeAllowed;
            return hasPassed;
        }
    }
}
