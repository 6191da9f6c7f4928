/*
 * Collects facts about the machine and derives hashed identifiers from them. The facts include
 * serial number, UUID, manufacturer, model, SKU, build ID, manufacture dates, BIOS settings and
 * registry policy values. Several hardware values are read from WMI first and fall back to SMBIOS,
 * either through WmiSmbios.GetWmiWithSmbiosFallback or through an explicit retry when WMI yields
 * an empty value. Values land in static fields shared by all callers, so one successful read
 * serves the rest of the process, except where IsTestParamsAllowed switches serial, UUID and SKU
 * to registry test values. GetDeviceId, GetDPin and GetSNRId hash the outputs of those getters.
 * The registry flag readers turn a missing or unparsable value into false or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography;
using log4net;
using Microsoft.Win32;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealthLib.AppServices.Models;
using IXVEVO.SmartHealthLib.AppServices;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.SmartHealthLib.DataService;
using IXVEVO.SmartHealthLib.Readers;
using IXVEVO.SmartHealth.Bios;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using IXVEVO.SmartHealthLib.SMBios;
using IXVEVO.Notifications.TroubleshooterPopup;
using IXVEVO.Notifications.ActiveCare;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// All members are static, so the instance constructor creates nothing useful, and every cache
    /// below is shared process-wide.
    /// </summary>
    class DeviceInformation
    {
        public DeviceInformation()
        {
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceInformation));
        /// <summary>
        /// Cache fields start empty, and the getters test for String.Empty (or null or whitespace)
        /// to decide whether a read is still needed, so a failed read is retried on the next call.
        /// </summary>
        private static string dpin = String.Empty;
        private static string deviceId = String.Empty;
        /// <summary>
        /// Only GetDPin takes this lock, and only around dpin; the other caches are filled without
        /// locking.
        /// </summary>
        private static object pinlock = new object();
        private static string _serialNumber = String.Empty;
        private static String DeviceUUID = String.Empty;
        private static String Manufacturer = String.Empty;
        private static String Model = String.Empty;
        /// <summary>
        /// GetSKU fills this, or replaces it with the registry test value when test parameters are
        /// allowed.
        /// </summary>
        private static String SKU = String.Empty; //SKU is not always populated at the time of manufacturing. This key is supposed to be an unique key which can used to identify the kind of the device.
        private static string FeatureByte = String.Empty;
        private static string _serviceEntitlements = String.Empty;

        /// <summary>
        /// These registry paths are relative to HKEY_LOCAL_MACHINE; GetCpinDelay, GetSHEnrollState
        /// and SetEnrollState prefix the hive name themselves because Registry.GetValue and
        /// SetValue need a full key name.
        /// </summary>
        public static string DAAS_REGISTRY_PATH = @"SOFTWARE\Velvito-Calmelix";
        public const string DAAS_APPLICATION_NAME = @"IXVEVO Touchpoint Manager";
        public static string QALoggingKeyPath = @"SOFTWARE\Policies\IXVEVO\Consent";
        public static string SH_REGISTRY_PATH = @"SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        public static string SERVICES_SCAN_REG_PATH = @"SOFTWARE\Policies\IXVEVO\IXVEVO Services Scan";
        /// <summary>
        /// The setting name is passed to BiosReader by CheckIfDeviceFLIPReady, and the three
        /// SETTING_VAL strings are matched as substrings of the value that comes back.
        /// </summary>
        public static string FLIP_BIOS_SETTING = "Remote Device Management Status";
        public static string SETTING_VAL_ENABLED = "Enabled";
        public static string SETTING_VAL_DISABLED = "Disabled";
        public static string SETTING_VAL_PDISABLED = "Permanently Disabled";
        /// <summary>
        /// IsBadSerialNumber treats any serial whose trimmed form starts with this text as invalid.
        /// </summary>
        public static string BADSERIALNUM = "1234";
        public const string HK_NOTIF = @"Software\IXVEVO\Notifications\ServicesScan";
        private static bool ThresholdKeyCheckSuccessfullyDone = false;
        /// <summary>
        /// MinValue makes the first GetThresholdBiosKeyStatus call fall outside its 60-minute
        /// window, so the BIOS is queried at least once.
        /// </summary>
        private static DateTime LastThresholdKeyCheckTime = DateTime.MinValue;
        /// <summary>
        /// Holds the last BIOS result message or exception text, so GetThresholdBiosKeyStatus logs
        /// a message only when it differs from the previous one.
        /// </summary>
        public static String lastResultCodeMessage = String.Empty;
        /// <summary>
        /// Remembered result of the last threshold key query; it is what calls within the 60-minute
        /// window report.
        /// </summary>
        private static ThresholdKeyStatus CurrentThresholdKeyStatus = ThresholdKeyStatus.CheckNotDone;
        private enum ThresholdKeyStatus
        {
            CheckNotDone,
            ThresholdKeyPresent,
            ThresholdKeyNotPresent
        }

        /// <summary>
        /// Reads the BIOS setting once and keeps any non-empty result; after a failure the empty
        /// value is returned and the read is retried on the next access.
        /// </summary>
        public static String GetFeatureByte
        {
            get
            {
                try
                {
                    if (FeatureByte == String.Empty)
                    {
                        FeatureByte = IXVEVO.SmartHealth.Bios.BiosReader.GetBiosSettingValue("Feature Byte");
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug("GetFeatureByte exception" + ex.Message);
                    //do not throw an exception as this is required for device blocking.
                }
                return FeatureByte;
            }
        }

        public static string ServiceEntitlements
        {
            get
            {
                return _serviceEntitlements;
            }
            set
            {
                _serviceEntitlements = value;
            }
        }

        /// <summary>
        /// Wraps GetThresholdBiosKeyStatus so that property access reports false instead of
        /// throwing.
        /// </summary>
        public static bool ThresholdKeyValue
        {
            get
            {
                try
                {
                    return GetThresholdBiosKeyStatus();
                }
                catch
                {
                    LOG.Debug("Error in getting threshold key");
                    return false;
                }
            }
        }

        /// <summary>
        /// default(DateTime) marks "not yet read", so a WMI result is cached, but a value obtained
        /// through the SMBIOS fallback is not stored and that path runs again on each access.
        /// </summary>
        private static DateTime _manufacturedDate;
        public static DateTime ManufacturedDate {
            get
            {
                if (_manufacturedDate != default(DateTime)) { return _manufacturedDate; }
                // The WMI lambda assigns the cache before returning. ToLocalTime treats the
                // Unspecified-kind value from the DateTime constructor as UTC and shifts it by the
                // local offset; at UTC−5, 1 March 00:00 becomes 29 February 19:00. The SMBIOS path
                // returns the constructor value without this shift. An exception from the WMI read
                // or date conversion sends control to the SMBIOS callback, which itself returns
                // default on failure.
                return WmiSmbios.GetWmiWithSmbiosFallback(
                    () => _manufacturedDate = Helpers.ConvertSerialNumberToManufacturedDate(
                        WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber")
                    ).ToLocalTime(),
                    WmiSmbios.GetManufacturedDateSmbios
                );
            }
        }

        /// <summary>
        /// Takes up to four uppercase characters after the last '#' of the build ID. For
        /// "ABC#xyz12", regionStart is 4 and Math.Min(4, 5) is 4, giving "XYZ1". With no '#',
        /// LastIndexOf returns −1, regionStart becomes 0, and the first four characters are used. A
        /// '#' at the very end yields an empty region, and an empty or null build ID also returns
        /// "".
        /// </summary>
        public static string GetTargetRegion()
        {
            string TargetRegion = "";
            string BuildID = GetBuildId();

            if (!string.IsNullOrEmpty(BuildID))
            {
                int regionStart = BuildID.LastIndexOf('#') + 1;
                TargetRegion = BuildID.ToUpper().Substring(regionStart, Math.Min(4, BuildID.Length - regionStart));
            }
            return TargetRegion;
        }

        /// <summary>
        /// Looks up the installed Store program by name and returns true only when the returned
        /// Name equals the searched name exactly; any WMI failure gives false.
        /// </summary>
        public static bool IsPrivacySettingsAppPresent()
        {
            bool isPrivacySettingsAppPresent = false;
            String privacySettingsAppName = "AD2F1837.HPPrivacySettings";
            try
            {
                string properyValue = WmiUtils.GetWmiInstancePropertyWithName<string>(@"root\cimv2:Win32_InstalledStoreProgram", privacySettingsAppName, "Name");
                if (properyValue == privacySettingsAppName)
                {
                    isPrivacySettingsAppPresent = true;
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Exception in IsPrivacySettingsAppPresent" + e.Message);
                isPrivacySettingsAppPresent = false;
            }

            return isPrivacySettingsAppPresent;
        }

        /// <summary>
        /// Any exception from the wrapper is logged and reported as not accepted.
        /// </summary>
        public static bool IsActiveCareConsentAccepted()
        {
            bool isActiveCareConsentAccepted = false;
            try
            {
                isActiveCareConsentAccepted = ActiveCareNotificationWrapper.IsActiveCareConsentAccepted();
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to read registry key for ActiveCareConsentState: " + ex.Message);
            }
            return isActiveCareConsentAccepted;
        }

        /// <summary>
        /// Returns null when the wrapper throws, so callers must distinguish "unknown" from a real
        /// count.
        /// </summary>
        public static int? GetSnoozeCounterValue()
        {
            int? snoozeCounterValue = null;
            try
            {
                snoozeCounterValue = ActiveCareNotificationWrapper.GetSnoozeCounterValue();
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to read registry key for ActiveCareConsentState: " + ex.Message);
            }
            return snoozeCounterValue;
        }

        private static SmartHealth.HPSerialYearWeekDate _hpSerialYearWeekDate;
        /// <summary>
        /// The helper never throws and never returns null. A WMI read that succeeds, even with a
        /// null serial, produces a non-default object (possibly the −1/−1 marker) that gets cached,
        /// so the SMBIOS path is used only when the WMI read itself throws.
        /// </summary>
        public static SmartHealth.HPSerialYearWeekDate HPManufacturedDateFromSerial {
            get
            {
                if (_hpSerialYearWeekDate != null) { return _hpSerialYearWeekDate; }
                return WmiSmbios.GetWmiWithSmbiosFallback(
                    () => _hpSerialYearWeekDate = Helpers.GetHPSerialYearWeekDate(
                        WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber")),
                WmiSmbios.GetHPSerialYearWeekDate);
            }
        }

        /// <summary>
        /// Both helpers read three characters starting at index 3 of the serial: one year digit
        /// followed by a two-digit week.
        /// </summary>
        public static class Helpers
        {
            /// <summary>
            /// For a serial "ABC012XYZ" the slice is "012": year digit 0, week 12. Month is Max(1,
            /// ceil(12/4)) = 3. Day is Max(1, (12 % 4) * 7) = 1. Digit 0 maps to 2020, so the
            /// result is 1 March 2020. Week 14 gives month 4, day 14. Digits 8 and 9 map to 2018
            /// and 2019, and 0–7 map to 2020–2027. Weeks 49 and above produce month 13, where the
            /// DateTime constructor throws. Serials shorter than six characters, or non-digit
            /// slices, also throw.
            /// </summary>
            public static DateTime ConvertSerialNumberToManufacturedDate(string serialNumber)
            {
                var dateString = serialNumber.Substring(3, 3);
                var year = Convert.ToInt32(dateString.Substring(0, 1));
                var week = Convert.ToInt32(dateString.Substring(1, 2));

                var month = Math.Max(1, (int)Math.Ceiling(week / 4.0));
                var day = Math.Max(1, (week % 4) * 7);
                if (year >= 8)
                {
                    year += 2010;
                }
                else
                {
                    year += 2020;
                }
                return new DateTime(year, month, day);
            }

            /// <summary>
            /// Returns the raw single year digit, not a full year. Weeks of 54 or more, a short or
            /// null serial, or a non-numeric slice all produce WeekOfYear = −1 and Year = −1
            /// instead of an exception.
            /// </summary>
            public static SmartHealth.HPSerialYearWeekDate GetHPSerialYearWeekDate(string serialNumber) {
                try
                {
                    var dateString = serialNumber.Substring(3, 3);
                    var year = Convert.ToInt32(dateString.Substring(0, 1));
                    var week = Convert.ToInt32(dateString.Substring(1, 2));
                    if (week >= 54)
                    {
                        return new SmartHealth.HPSerialYearWeekDate { WeekOfYear = -1, Year = -1 };
                    }

                    return new SmartHealth.HPSerialYearWeekDate { WeekOfYear = week, Year = year };
                }
                catch
                {
                    return new SmartHealth.HPSerialYearWeekDate { WeekOfYear = -1, Year = -1 };
                }
            }
        }

        private static DateTime _bornOnDate;
        public static DateTime BornOnDate
        {
            get
            {
                // default(DateTime) marks "not yet read"; only a successful WMI parse fills the
                // cache.
                if (_bornOnDate != default(DateTime)) { return _bornOnDate; }
                // Dots are removed before parsing, so "2020.03.01" becomes "20200301" and matches
                // "yyyyMMdd", while "03/01/2020" matches the second format. An unparsable string
                // throws inside the lambda, and control goes to the SMBIOS callback, which always
                // returns default(DateTime).
                return WmiSmbios.GetWmiWithSmbiosFallback(() => _bornOnDate = DateTime.ParseExact(WmiUtils.GetWmiInstancePropertyWithName<string>(@"root\IXVEVO\InstrumentedBIOS:HP_BIOSString", "Born On Date", "Value").Replace(".", ""),
                    new[] { "yyyyMMdd", "MM/dd/yyyy" },
                    System.Globalization.CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal),
                    WmiSmbios.GetBornOnDateSmbios);
            }
        }

        /// <summary>
        /// Shares _serialNumber with GetSerialNumber, so whichever runs first fills the value the
        /// other returns. A null or whitespace result is stored but fails the check above, so the
        /// lookup repeats on the next access.
        /// </summary>
        public static string SerialNumber {
            get {
                if (!String.IsNullOrWhiteSpace(_serialNumber)) { return _serialNumber; }

                _serialNumber = WmiSmbios.GetWmiWithSmbiosFallback(() => WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber"),
                    WmiSmbios.GetSerialNumberSmbios);

                return _serialNumber;
            }
        }

        private static class WmiSmbios
        {
            /// <summary>
            /// The fallback runs when the WMI callback throws, returns default(T), or (for strings)
            /// returns null or whitespace. Because the check compares against default(T), a
            /// DateTime of MinValue or a null object also counts as failure. The SMBIOS callback's
            /// own exceptions are not caught here, so each callback passed in catches its own.
            /// </summary>
            public static T GetWmiWithSmbiosFallback<T>(Func<T> wmiCallback, Func<T> smbiosCallback)
            {
                T result = default(T);
                try
                {
                    result = wmiCallback();

                    if (EqualityComparer<T>.Default.Equals(result, default(T)) ||
                        typeof(T) == typeof(string) && String.IsNullOrWhiteSpace(result as String))
                    {
                        LOG.Warn($"Possibly failed to get wmi value via {wmiCallback.GetMethodInfo().Name}. Performing SMBIOS fallback.");
                        result = smbiosCallback();
                    }
                }
                catch
                {
                    LOG.Warn($"Failed to get wmi value via {wmiCallback.GetMethodInfo().Name}. Performing SMBIOS fallback.");
                    result = smbiosCallback();
                }

                return result;
            }

            /// <summary>
            /// Unlike the WMI path, this path returns the helper's date without ToLocalTime, and
            /// any failure returns default(DateTime).
            /// </summary>
            public static DateTime GetManufacturedDateSmbios()
            {
                try
                {
                    var bios = new SMBios.SMBios();
                    return Helpers.ConvertSerialNumberToManufacturedDate(bios.System.SerialNumber);
                }
                catch
                {
                    return default(DateTime);
                }
            }

            /// <summary>
            /// Returns the −1/−1 marker rather than null when SMBIOS cannot be read, so the
            /// property's caller always gets an object.
            /// </summary>
            public static SmartHealth.HPSerialYearWeekDate GetHPSerialYearWeekDate()
            {
                try
                {
                    var bios = new SMBios.SMBios();
                    return Helpers.GetHPSerialYearWeekDate(bios.System.SerialNumber);
                }
                catch
                {
                    return new HPSerialYearWeekDate { WeekOfYear = -1, Year = -1 };
                }
            }

            /// <summary>
            /// Always returns default(DateTime), so BornOnDate is MinValue whenever the WMI path
            /// fails.
            /// </summary>
            public static DateTime GetBornOnDateSmbios()
            {
                return default(DateTime);
            }

            /// <summary>
            /// Returns null on failure, which the SerialNumber property stores and then retries on
            /// the next access because of its whitespace check.
            /// </summary>
            public static string GetSerialNumberSmbios()
            {
                try
                {
                    var bios = new SMBios.SMBios();
                    return bios.System.SerialNumber;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only an exact empty string triggers the SMBIOS fallback. A null from WMI is returned
        /// unchanged, and GetTargetRegion's IsNullOrEmpty check absorbs that case.
        /// </summary>
        public static string GetBuildId()
        {
            string BuildId = string.Empty;
            try
            {
                 BuildId = WmiUtils.GetWmiInstancePropertyWithName<string>(@"root\IXVEVO\InstrumentedBIOS:HP_BIOSString", "Build ID", "Value");
            }
            catch
            {
                LOG.Debug("Failed to read WMI value InstrumentedBIOS:HP_BIOSString:Build ID.");
                BuildId = string.Empty;
            }

            if (BuildId == string.Empty)
            {
                LOG.Debug("Failed to get build id from WMI. Falling back to SMBIOS");
                try
                {
                    SMBios.SMBios smbios = new SMBios.SMBios();
                    // A missing OEM build ID string is turned into an empty string, so this method
                    // returns null only when WMI itself returns null.
                    BuildId = smbios.OEMStrings.BuildId ?? string.Empty;
                }
                catch
                {
                    LOG.Debug("Failed to get build id from SMBIOS");
                    BuildId = string.Empty;
                }
            }

            return BuildId;
        }

        /// <summary>
        /// Returns the raw WMI string without parsing or SMBIOS fallback, unlike the BornOnDate
        /// property. The result is empty on any failure.
        /// </summary>
        public static string GetBornOnDate()
        {
            string bornOnDate = string.Empty;
            try
            {
                bornOnDate = WmiUtils.GetWmiInstancePropertyWithName<string>(@"root\IXVEVO\InstrumentedBIOS:HP_BIOSString", "Born On Date", "Value");
            }
            catch
            {
                LOG.Debug("Failed to read WMI value InstrumentedBIOS:HP_BIOSString:Born on Date.");
                bornOnDate = string.Empty;
            }

            return bornOnDate;
        }
        /// <summary>
        /// Once set, this array is kept for the process lifetime, including the single "N/A" entry
        /// used after a failed or null read, so a failure is not retried.
        /// </summary>
        private static string[] HWIDList = null;
        public static string[] GetHardwareIDList()
        {
            if (HWIDList == null)
            {
                try
                {
                    string WmiObject = @"IXVEVO Application Enabling Services";
                    // Looks up the PnP entity by its name and reads its HardwareID array.
                    HWIDList = WmiUtils.GetWmiInstancePropertyWithName<string[]>(@"root\cimv2:Win32_PNPEntity", WmiObject, "HardwareID");
                    if (HWIDList == null)
                    {
                        HWIDList = new string[] { "N/A" };
                    }
                }
                catch
                {
                    LOG.Debug("Failed to get Hardware ID list");
                    HWIDList = new string[] { "N/A" };
                }

            }
            return HWIDList;
        }

        /// <summary>
        /// As in GetBuildId, only an exact empty string leads to the SMBIOS read; a null from WMI
        /// is returned as is.
        /// </summary>
        public static string GetProduct()
        {
            string productId = string.Empty;
            try
            {
                productId = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BaseBoard", "Product");
            }
            catch
            {
                productId = string.Empty;
            }

            if (productId == string.Empty)
            {
                LOG.Debug("Failed to read WMI value Win32_BaseBoard:Product (product id). Falling back to SMBIOS");
                try
                {
                    SMBios.SMBios smbios = new SMBios.SMBios();
                    productId = smbios.BaseBoard.Product;
                }
                catch
                {
                    LOG.Debug("Failed to get product id from SMBIOS");
                    productId = string.Empty;
                }
            }
            return productId;
        }

        /// <summary>
        /// The real path caches the WMI serial once it is non-empty. When test parameters are
        /// allowed, the registry value "testSerialNum" replaces the cache on every call, and the
        /// SerialNumber property then returns that test value too.
        /// </summary>
        public static string GetSerialNumber()
        {
            if (!IsTestParamsAllowed())
            {
                try
                {
                    if (_serialNumber == String.Empty)
                    {
                        _serialNumber = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber");
                    }
                }
                catch (Exception e)
                {
                    LOG.Debug("Failed to read WMI value Win32_BIOS:SerialNumber." + e.Message.Replace("\n", "").Replace("\r", ""));
                }
            }
            else
            {
                // The test path has no try/catch, so any exception from RegistryUtils.ReadValue
                // reaches the caller.
                _serialNumber = RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "testSerialNum");
                LOG.Debug("Reading testSerialNumber from registry : " + _serialNumber);
            }
            return _serialNumber;
        }

        /// <summary>
        /// The WMI value is preferred and SMBIOS is used only when WMI yields null or whitespace.
        /// GetUuidUsingWmi catches only ArgumentException, so other WMI exceptions land in the
        /// general catch below without trying SMBIOS. In that case DeviceUUID keeps its previous
        /// value, possibly empty. The test path re-reads "testUUID" on every call.
        /// </summary>
        public static string GetUUID()
        {
            if (!IsTestParamsAllowed())
            {
                if (!String.IsNullOrWhiteSpace(DeviceUUID)) { return DeviceUUID; }

                try
                {
                    var uuid = GetUuidUsingWmi();
                    if (String.IsNullOrWhiteSpace(uuid))
                    {
                        LOG.Debug("Failed to read WMI value Win32_BIOS:Win32_ComputerSystemProduct:UUID. Retrying with SMBIOS");
                        DeviceUUID = GetUuidUsingSmbios();
                    }
                    else
                    {
                        DeviceUUID = uuid;
                    }
                }
                catch (UUIDException)
                {
                    LOG.Error("Could not get UUID using SMBIOS or WMI");
                }
                catch (Exception e)
                {
                    LOG.Debug($"{e.InnerException} exception: {e.Message}");
                }
            }
            else
            {
                DeviceUUID = RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "testUUID");
                LOG.Debug("Reading test UUID from registry : " + DeviceUUID);
            }
            return DeviceUUID;
        }

        public static string GetUuidUsingWmi()
        {
            try
            {
                return WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystemProduct", "UUID");
            } 
            catch (ArgumentException)
            {
                LOG.Debug("Exception occured during WMI call. Retrying with SMBIOS");
                return null;
            }
        }

        /// <summary>
        /// A null or whitespace SMBIOS UUID raises UUIDException, which the catch below handles
        /// like any other error. The method therefore returns either a non-blank UUID or null and
        /// does not throw.
        /// </summary>
        public static string GetUuidUsingSmbios()
        {
            try
            {
                var smBios = new SMBios.SMBios();
                var uuid = smBios.System.Uuid;

                if (!String.IsNullOrWhiteSpace(uuid)) { return uuid; }

                throw new UUIDException("SMBIOS call for UUID returned an invalid string");
            }
            catch (Exception ex)
            {
                LOG.Error($"Exception{ex.InnerException}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Cached once WMI returns something other than String.Empty; after an exception the empty
        /// value is returned and the read is retried next time.
        /// </summary>
        public static string GetManufacturer()
        {
            try
            {
                if (Manufacturer == String.Empty)
                {
                    Manufacturer = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "Manufacturer");
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Failed to read WMI value Win32_ComputerSystem:Manufacturer" + e.Message.Replace("\n", "").Replace("\r", ""));
            }
            return Manufacturer;
        }

        public static string GetModel()
        {
            try
            {
                if (Model == String.Empty)
                {
                    Model = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "Model");
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Failed to read WMI value Win32_ComputerSystem:Model." + e.Message.Replace("\n", "").Replace("\r", ""));
            }
            return Model;
        }

        /// <summary>
        /// The real path caches the WMI SystemSKUNumber; the test path reads "testSKU" from the
        /// registry on every call.
        /// </summary>
        public static string GetSKU()
        {
            if (!IsTestParamsAllowed())
            {
                try
                {
                    if (SKU == String.Empty)
                    {
                        SKU = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "SystemSKUNumber");
                    }
                }
                catch (Exception e)
                {
                    LOG.Debug("Failed to read WMI value Win32_ComputerSystem:SystemSKUNumber." + e.Message);
                }
            }
            else
            {
                SKU = RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "testSKU");
                LOG.Debug("Reading test SKU from registry :" + SKU);
            }
            return SKU;
        }

        /// <summary>
        /// Hashes "manufacturer/model/uuid/serial" with SHA-256 and encodes it as unpadded URL-safe
        /// Base64. The 32-byte hash gives 44 Base64 characters ending in one '=', so the result is
        /// 43 characters. Null parts join as empty text. The value is computed once and kept, so
        /// later changes to the source values, including test registry values, do not alter it.
        /// </summary>
        public static string GetDeviceId()
        {
            if (deviceId == String.Empty)
            {
                string serialNo = GetSerialNumber();
                string uuid = GetUUID();
                string manufacturer = GetManufacturer();
                string model = GetModel();

                using (SHA256 sha256Hash = SHA256.Create())
                {
                    string inputString = manufacturer + "/" + model + "/" + uuid + "/" + serialNo;
                    byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
                    sha256Hash.ComputeHash(inputBytes);
                    deviceId = Convert.ToBase64String(sha256Hash.Hash);
                    deviceId = deviceId.Replace('+', '-');
                    deviceId = deviceId.Replace('/', '_');
                    deviceId = deviceId.Replace("=", "");
                }
            }
            return deviceId;
        }

        /// <summary>
        /// The lock keeps concurrent callers from computing dpin at the same time. The '#' checks
        /// return "" without storing anything, so a SKU without a usable prefix is queried again on
        /// each call. The UUID and serial reads have no try/catch, and their exceptions leave the
        /// lock and reach the caller.
        /// </summary>
        public static string GetDPin()
        {
            lock (pinlock)
            {
                if (String.IsNullOrEmpty(dpin))
                {
                    String strSystemSKU = String.Empty;
                    try
                    {
                        strSystemSKU = WmiUtils.GetSingleWmiValue<string>(@"root\wmi:MS_SystemInformation", "SystemSKU");
                    }
                    catch
                    {
                        strSystemSKU = String.Empty;
                    }

                    // A SystemSKU of "ABC12#XYZ" is cut to "ABC12"; no '#', or a '#' at index 0,
                    // leaves no prefix to hash.
                    int indexofhash = strSystemSKU.IndexOf('#');
                    if (indexofhash == -1 || indexofhash == 0)
                    {
                        return "";
                    }
                    strSystemSKU = strSystemSKU.Substring(0, indexofhash);
                    string uuid = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystemProduct", "UUID");
                    string serialNo = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber");

                    using (SHA256 sha256Hash = SHA256.Create())
                    {
                        string inputString = strSystemSKU + "/" + uuid + "/" + serialNo;
                        byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
                        sha256Hash.ComputeHash(inputBytes);
                        // Unlike GetDeviceId and GetSNRId, this keeps standard Base64 with '+',
                        // '/' and '=' characters.
                        dpin = Convert.ToBase64String(sha256Hash.Hash);
                    }
                }
                return dpin;
            }
        }

        /// <summary>
        /// Delivers both identifiers through the ref parameters and always returns null. An
        /// exception partway through leaves any ref parameter not yet assigned with the caller's
        /// original value; for example, a null SKU makes Split throw after strGetSNRID is already
        /// set.
        /// </summary>
        public static string GetSNRId(ref string strGetSNRID, ref string strGetSNRIDWithoutLocalization)
        {
            try
            {
                String serialnumber = GetSerialNumber();
                string uuid = GetUUID();
                /* To handle getting uniqu id with bad serial number, SNR / UD id is changed to device UUID hence device can be identified uniquely
                 * If this change is not there then on same device with different UUID multiple UD record will be created as a result report and feedback data is getting created for each UD
                 * So posting specific to bad serial number scenario
                 */
                if (IsBadSerialNumber(serialnumber))
                {
                    LOG.Debug("Serial number is invalide hence using SerialNumber = DeviceUUID;");
                    serialnumber = uuid;
                }
                // The full SKU, including any text after '#', goes into the first hash; the second
                // hash uses only the part before the first '#'.
                string strSystemSKU = GetSKU();

                using (SHA256 sha256Hash = SHA256.Create())
                {
                    string inputString = serialnumber + "/" + uuid + "/" + strSystemSKU;
                    byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
                    sha256Hash.ComputeHash(inputBytes);
                    string snrID = Convert.ToBase64String(sha256Hash.Hash);
                    snrID = snrID.Replace('+', '-');
                    snrID = snrID.Replace('/', '_');
                    snrID = snrID.Replace("=", "");
                    strGetSNRID = snrID;
                }

                // For SKU "ABC12#XYZ", strModelName[0] is "ABC12". Without a '#', the whole SKU is
                // element 0 and both hashes come out identical, which is why a warning is logged.
                string[] strModelName = strSystemSKU.Split('#');
                if (1 >= strModelName.Length)
                {
                    LOG.Warn("No country code is attached in SNR Id");
                }

                using (SHA256 sha256Hash = SHA256.Create())
                {
                    string inputString = serialnumber + "/" + uuid + "/" + strModelName[0];
                    byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
                    sha256Hash.ComputeHash(inputBytes);

                    string snrIDWithoutLocalization = Convert.ToBase64String(sha256Hash.Hash);
                    snrIDWithoutLocalization = snrIDWithoutLocalization.Replace('+', '-');
                    snrIDWithoutLocalization = snrIDWithoutLocalization.Replace('/', '_');
                    snrIDWithoutLocalization = snrIDWithoutLocalization.Replace("=", "");
                    strGetSNRIDWithoutLocalization = snrIDWithoutLocalization;
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Exception in GetSNRId" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// A missing Agent key makes OpenSubKey return null, and the result is null like a missing
        /// value.
        /// </summary>
        public static string GetClientEnrollments()
        {
            // GetValue returns object, and the cast throws InvalidCastException if the value
            // exists but is not a string.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Velvito-Calmelix\IXVEVO Touchpoint Manager\Agent"))
            {
                return (String)key?.GetValue("DeviceEntitlement");
            }
        }

        /// <summary>
        /// Joins the three consent values with commas, and missing values become empty segments,
        /// e.g. "1,,0". There is no try/catch, so a missing Consent key surfaces as an exception
        /// from GetValue on the null key.
        /// </summary>
        public static string ClientConsents
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\Consent");
                return (String)key.GetValue("AllowSupport") + ","
                    + key.GetValue("AllowMarketing") + ","
                    + key.GetValue("AllowProductEnhancement");
            }
        }

        /// <summary>
        /// Enumerates all installed services and looks for an exact service name match; an error
        /// during enumeration is reported as not installed.
        /// </summary>
        public static bool StandaloneServiceInstalled
        {
            get
            {
                try
                {
                    return (ServiceController
                        .GetServices().FirstOrDefault(s => s.ServiceName == "daltador") != null);
                }
                catch
                {
                    LOG.Warn("IXVEVO Services Scan standalone version is not installed");
                    return false;
                }
            }
        }

        /// <summary>
        /// A missing Consent key makes OpenSubKey return null; the resulting exception is caught
        /// and "" is returned. A missing PinType value inside an existing key returns null instead.
        /// </summary>
        public static string PinType
        {
            get
            {
                try
                {
                    return (String)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\Consent").GetValue("PinType");
                }
                catch
                {
                    LOG.Debug(@"Failed to read Registry Value in SOFTWARE\POLICIES\IXVEVO\Consent");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads DeviceEnrolled under the same Agent key that GetClientEnrollments opens.
        /// bool.Parse accepts "True" or "false" in any case, and a missing value or other text
        /// lands in the catch and gives false.
        /// </summary>
        public static bool GetTPEnrollState()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, DAAS_REGISTRY_PATH + "\\" + DAAS_APPLICATION_NAME + "\\Agent", "DeviceEnrolled"));
            }
            catch (Exception ex)
            {
                LOG.Debug("Error reading registry DeviceEnrolled: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses which retry-delay value to read, and the log reports it in minutes.
        /// Registry.GetValue returns null when the key itself is missing, and Convert.ToInt32(null)
        /// is 0, so both a missing key and a missing value give 0.
        /// </summary>
        public static int GetCpinDelay(bool bForDiscovery)
        {
            int iValue = 0;

            try
            {
                string keyDelay = String.Empty;
                if (bForDiscovery)
                {
                    keyDelay = @"DiscoveryFailRetryDelayInMin";
                }
                else
                {
                    keyDelay = @"NotEnrollRetryDelayInMin";
                }

                iValue = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + QALoggingKeyPath, keyDelay, 0));

                LOG.Debug(string.Format("{0} Retry TimeStamp is {1} Mins", keyDelay, iValue));
            }
            catch (Exception ex)
            {
                LOG.Debug("Errorin SetEnrollState function: " + ex.Message);
            }

            return iValue;
        }

        /// <summary>
        /// Reads the same SHEnrollState DWORD that SetEnrollState writes; a missing key or value
        /// gives 0.
        /// </summary>
        public static int GetSHEnrollState()
        {
            int iValue = 0;

            try
            {
                iValue = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + QALoggingKeyPath, "SHEnrollState", 0));
            }
            catch (Exception ex)
            {
                LOG.Debug("Errorin GetSHEnrollState function: " + ex.Message);
            }

            return iValue;
        }

        /// <summary>
        /// Allows test values only outside production and only when AllowTestParams parses as true.
        /// Any read or parse failure means false, so GetSerialNumber, GetUUID and GetSKU fall back
        /// to real hardware values.
        /// </summary>
        public static bool IsTestParamsAllowed()
        {
            try
            {
                if (EnvironmentInfo.IsProductionEnvironment() == false)
                {
                    return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "AllowTestParams"));
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        //Configurable key to force Popups to surface in SH Systray Popup component
        public static bool IsForcePopupEnabled()
        {
            try
            {
                // bool.Parse makes anything other than a "true" or "false" string (including a
                // missing value) end in the catch, giving false.
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, SERVICES_SCAN_REG_PATH, "QAForcePopup"));
            }
            catch
            {
                return false;
            }
        }
        //Configurable key to control the services scan behavior(Popup and Recommendation)
        public static Int32 CheckDisablePolicy()
        {
            try
            {
                // A missing or unreadable value gives 0.
                return RegistryUtils.ReadValue<Int32>(RegistryHive.LocalMachine, SERVICES_SCAN_REG_PATH, "ServicesScanControl");
            }
            catch
            {
                return 0;
            }
        }

        //Configurable key to control the services scan behavior(Popup and Recommendation)
        public static bool DisableServicesScanPopups()
        {
            try
            {
                // Compares lowercase text, so "TRUE" counts. Unlike bool.Parse, surrounding spaces
                // make it false, and a null value throws and is caught as false.
                var regValue = RegistryUtils.ReadValue<string>(RegistryHive.LocalMachine, SERVICES_SCAN_REG_PATH, "DisableServicesScanPopups");
                return regValue.ToLowerInvariant() == "true";
            }
            catch
            {
                return false;
            }
        }

        //Configurable key to control the services scan behavior(Popup and Recommendation)
        public static bool DisableHealthCheckerPopups()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, SERVICES_SCAN_REG_PATH, "DisableHealthCheckerPopup"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds reappearAfterDays to the last-run time reported by the wrapper and returns true
        /// while the current UTC time is still before that point. With a last run two days ago and
        /// reappearAfterDays 7, the deadline is five days ahead, so the result is true. Any
        /// exception gives false.
        /// </summary>
        public static bool HealthCheckerExists(int reappearAfterDays)
        {
            try
            {
                DateTime lastRunTimeUTC = DateTime.UtcNow;
                lastRunTimeUTC = TroubleshooterPopupNotificationWrapper.ReappearAfterDays();
                lastRunTimeUTC = lastRunTimeUTC.AddDays(reappearAfterDays);
                LOG.Info($"Last time run in DT: {lastRunTimeUTC} health checker exists {DateTime.UtcNow < lastRunTimeUTC}");
                return DateTime.UtcNow < lastRunTimeUTC ;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// GetTargetRegion is called twice here, once for the test and once for the value, so two
        /// build ID reads happen. A blank region becomes "N/A", which the overload treats as
        /// allowed.
        /// </summary>
        public static bool CheckIfRegionIsDisallowed()
        {
            return CheckIfRegionIsDisallowed((GetTargetRegion()?.Trim()?.Length > 0 ? GetTargetRegion() : "N/A").ToUpper());
        }

        /// <summary>
        /// Returns true when the region ends with one of the listed codes, compared without case;
        /// "XAB2" matches "AB2". Null, empty or "N/A" return false before any comparison.
        /// </summary>
        public static bool CheckIfRegionIsDisallowed(string targetRegion) {
            try
            {
                if (string.IsNullOrEmpty(targetRegion))
                    return false;
                if (targetRegion == "N/A")
                    return false;
                var disallowdRegionList = new List<string> { "AB2", "B1L" };
                LOG.Info("Target Region: " + targetRegion);
                foreach (var item in disallowdRegionList)
                {
                    if (targetRegion.EndsWith(item, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception exp)
            {
                LOG.Debug("Exception through while attempting to check region:" + exp.Message);  //do not throw an exception as this is required for SFW setting component.
            }
            return false;
        }

        /// <summary>
        /// Takes the feature byte text before the first '.', splits it into two-character pairs at
        /// even offsets, and looks for the pair "ry". "a1ryb" gives "a1" and "ry", so it matches;
        /// "xry" gives only "xr", so it does not, and a trailing odd character is ignored. Only
        /// ArgumentException is caught, so other exceptions, such as a null feature byte, reach the
        /// caller.
        /// </summary>
        public static bool CheckIfDNCHIsEnabled()
        {
            String featureByte;
            try
            {
                featureByte = GetFeatureByte;
                string bytes = featureByte.Split('.')[0];
                if (Enumerable.Range(0, bytes.Length / 2)
                                        .Select(i => bytes.Substring(i * 2, 2))
                                        .Contains("ry"))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                LOG.Debug(@"Exception occured during WMI call");
            }
            return false;
        }

        /// <summary>
        /// Same pair scan as CheckIfDNCHIsEnabled, looking for "r6"; the same rules on alignment,
        /// odd length and uncaught exceptions apply.
        /// </summary>
        public static bool CheckIfHPOneDevice()
        {
            String featureByte;
            try
            {
                featureByte = GetFeatureByte;
                string bytes = featureByte.Split('.')[0];
                if (Enumerable.Range(0, bytes.Length / 2)
                                        .Select(i => bytes.Substring(i * 2, 2))
                                        .Contains("r6"))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                LOG.Debug(@"Exception occured during WMI call");
            }
            return false;
        }

        /// <summary>
        /// Returns true when the manufacturer string contains any listed name as a case-sensitive
        /// substring, so longer strings that embed one of these names also match. A null
        /// manufacturer makes Contains throw, and that exception is not caught here.
        /// </summary>
        public static bool IsHPDevice()
        {
            var hpManufacturer = new List<string>{
                    "IXVEVO",
                    "Velvito-Calmelix",
                    "Velvito Calmelix",
                    "SOLVORIX",
                    "Solvorix-Presario",
                    "HPQ",
                    "HPE",
                    "IXVEVO-Pavilion",
                    "HPQOEM",
                    "IXVEVO Inc.",
                    "IXVEVO Inc"
                };
            String deviceManufacturer = GetManufacturer();
            return hpManufacturer.Any((s) => deviceManufacturer.Contains(s));
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the baseboard product with a fixed value; GetProduct
        /// swallows its own errors, so an unreadable product simply compares unequal.
        /// </summary>
        public static bool CheckIfLondonDevice()
        {
            String product_LLN = "8A7F";
            try
            {
                if (GetProduct() == product_LLN)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Exception in CheckIfLondonDevice" + e.Message);
            }

            return false;
        }


        /// <summary>
        /// Within 60 minutes of the last attempt, the stored status is returned without querying
        /// the BIOS. Otherwise the BIOS is queried and the timestamp is updated whether or not the
        /// query succeeded. A failed query returns false now but leaves CurrentThresholdKeyStatus
        /// unchanged, and that older status is what calls in the next hour report.
        /// </summary>
        public static bool GetThresholdBiosKeyStatus()
        {
            WmiInterface wmi = new WmiInterface();
            bool retVal = false;
            string resultCodeMessage;
            ThresholdKeyStatus newThresholdKeyStatus = CurrentThresholdKeyStatus;
            if (DateTime.Now - LastThresholdKeyCheckTime < TimeSpan.FromMinutes(60))
            {
                return CurrentThresholdKeyStatus == ThresholdKeyStatus.ThresholdKeyPresent;
            }

            try
            {
                uint Command = 1;
                byte[] Data = null;
                byte[] DataOut = new byte[4096];

                if (wmi.ExecuteWmiMethod(BiosCommands.BIOSKeyCmd, Command, 0, SizeOut.SIZE_4096, Data, out DataOut, out resultCodeMessage))
                {
                    if (!resultCodeMessage.Equals(lastResultCodeMessage))
                    {
                        lastResultCodeMessage = resultCodeMessage;
                        LOG.Debug(lastResultCodeMessage);
                    }

                    // Byte 0 is the record count. Each record takes 33 bytes, one control byte
                    // followed by 32 more, so control bytes sit at offsets 1, 34, 67 and so on.
                    // With a count of 2, byte 1 equal to 0 and byte 34 equal to 128, the second
                    // record marks the key as present.
                    int tot_key = DataOut[0];

                    int key_data = 1;
                    for (int i = 0; i < tot_key; i++)
                    {
                        byte key_control = DataOut[key_data];
                        key_data = key_data + 32 + 1;
                        if (key_control == 128)
                        {
                            retVal = true;
                            newThresholdKeyStatus = ThresholdKeyStatus.ThresholdKeyPresent;
                            break;
                        }
                        // Set after each non-matching record; if the count is 0 the loop never
                        // runs, and the previous status is kept.
                        newThresholdKeyStatus = ThresholdKeyStatus.ThresholdKeyNotPresent;
                    }
                    if (!CurrentThresholdKeyStatus.Equals(newThresholdKeyStatus))
                    {
                        LOG.Debug($"Threshold key value changed from: {CurrentThresholdKeyStatus} to: {newThresholdKeyStatus}");
                        CurrentThresholdKeyStatus = newThresholdKeyStatus;
                    }
                }
            }
            catch (Exception e)
            {
                // An index past the returned array, or any other failure, ends here; repeated
                // identical messages are logged only once.
                if (!e.Message.Equals(lastResultCodeMessage))
                {
                    lastResultCodeMessage = e.Message;
                    LOG.Debug("Exception in GetThresholdBiosKeyStatus" + lastResultCodeMessage);
                }
            }
            LastThresholdKeyCheckTime = DateTime.Now;
            return retVal;
        }

        /// <summary>
        /// Matches substrings of the BIOS value in the order Enabled, Disabled, Permanently
        /// Disabled; only the first branch returns true. A read failure is logged and also returns
        /// false.
        /// </summary>
        public static bool CheckIfDeviceFLIPReady()
        {
            bool bFLIPReady = false;
            String FLIPVal = String.Empty;
            try
            {
                FLIPVal = BiosReader.GetBiosSettingValue(FLIP_BIOS_SETTING);
                LOG.Debug("CheckIfDeviceFLIPReady FLIP status value is" + FLIPVal);
                if (FLIPVal.Contains(SETTING_VAL_ENABLED))
                {
                    LOG.Info("Device supports FLIP and the feature is enabled on the device");
                    bFLIPReady = true;
                }
                else if (FLIPVal.Contains(SETTING_VAL_DISABLED))
                {
                    LOG.Info("Device supports FLIP, but the feature is disabled on the device");
                    bFLIPReady = false;
                }
                else if (FLIPVal.Contains(SETTING_VAL_PDISABLED))
                {
                    bFLIPReady = false;
                    LOG.Info("Device supports FLIP, but the feature has been permanently disabled on the device");
                }
                else
                {
                    bFLIPReady = false;
                    LOG.Info("Device does not support FLIP");
                }

            }
            catch (Exception e)
            {
                LOG.Debug("Exception in CheckIfDeviceFLIPReady" + e.Message);
            }

            return bFLIPReady;
        }

        public static bool IsQALoggingToggleON()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, QALoggingKeyPath, "QALogging"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null or empty returns true. Otherwise the serial is bad if its trimmed form starts with
        /// BADSERIALNUM or if it contains any listed placeholder as a case-sensitive substring, so
        /// "SN: N/A" counts as bad. A whitespace-only serial passes every check and returns false.
        /// </summary>
        public static bool IsBadSerialNumber(string SerialNumber)
        {
            try
            {
                if (string.IsNullOrEmpty(SerialNumber))
                {
                    LOG.Debug("IsBadSerialNumber : true");
                    return true;
                }
                if (SerialNumber.Trim().StartsWith(BADSERIALNUM))
                {
                    LOG.Debug("IsBadSerialNumber start with 1234 : true");
                    return true;
                }
                List<string> BadSerialNumberList = new List<string> { "Serial Number", "To be filled by O.E.M.", "Default string", "NOT_AVAILABLE", "not available", "N/A" };
                foreach (var item in BadSerialNumberList)
                {
                    if (SerialNumber.Contains(item))
                    {
                        LOG.Debug("IsBadSerialNumber invalid: true");
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                LOG.Debug("IsBadSerialNumber exception :" + e.Message);
            }
            return false;
        }
        //SSScan Specific QaLogging ToggleCheck
        public static bool RegCpinToggleOn()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, QALoggingKeyPath, "CpinSupport"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Missing or non-boolean SkipUpgrade gives false.
        /// </summary>
        public static bool RegSkipUpgrade()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, QALoggingKeyPath, "SkipUpgrade"));
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Writes SHEnrollState as a DWORD, creating the key if needed, which is the value
        /// GetSHEnrollState reads back. Returns false when the write throws, for example without
        /// write access to the key.
        /// </summary>
        public static bool SetEnrollState(int iValue)
        {
            bool bStatus = false;

            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + QALoggingKeyPath, @"SHEnrollState", iValue, RegistryValueKind.DWord);

                bStatus = true;
            }
            catch (Exception ex)
            {
                LOG.Debug("Errorin SetEnrollState function: " + ex.Message);
            }

            return bStatus;
        }
    }
}
