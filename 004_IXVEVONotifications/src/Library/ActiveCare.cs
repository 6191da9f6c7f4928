/*
 * Decides whether to show the consent toast on this device and records the answers in the
 * registry. RunActiveCareNotification creates the HKLM policy values first.
 * CheckActiveCareNotificationStatus then applies its gates in order: enrollment, eligibility,
 * device consent and user consent. Only if all pass does ToastNotification.Run launch the toast
 * process. Eligibility hashes the BIOS serial with SHA-256, picks an embedded signed list by the
 * hash's first character and binary-searches it, with an optional test list as a fallback; the
 * result is written to HKLM and then kept in static fields once parsed. User-level state is read
 * from the logged-on user's hive through the impersonator, and device-level state from HKLM.
 */
using log4net;
using Microsoft.Win32;
using Pinvoke;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IXVEVO.Notifications.Library
{
    public static class ActiveCare
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ActiveCare));

        /// <summary>
        /// Cached answer of IsDeviceActiveCareEligible. It only means something once
        /// _hasRetrievedCachedValue is true, and it is false until then.
        /// </summary>
        private static bool _isDeviceActiveCareEligible = false;
        /// <summary>
        /// Set only after the HKLM value has parsed as a bool. While it is false, every read of
        /// IsDeviceActiveCareEligible goes back to the registry.
        /// </summary>
        private static bool _hasRetrievedCachedValue = false;
        /// <summary>
        /// -1 means the lists have not been counted yet or the last count failed, so SerialsCount
        /// recounts on its next read.
        /// </summary>
        private static int _serialsCount = -1;

        public static class Constants
        {
            /// <summary>
            /// Values are stored in the registry by name, because RegistryKey.SetValue writes a
            /// non-integer object as its string. They are read back with case-insensitive
            /// Enum.Parse. New is 0 and the value 1 has no name.
            /// </summary>
            public enum ConsentState
            {
                /// <summary>
                /// Denotes that the consent hasn't been set yet.
                /// </summary>
                New,

                /// <summary>
                /// TEMPORARY: Denotes that the consent was snoozed
                /// </summary>
                Snoozed = 2,

                /// <summary>
                /// PERMANENT: Denotes that the user rejected offer.
                /// </summary>
                Rejected = 3,

                /// <summary>
                /// PERMANENT: Denotes that the user accepted the offer.
                /// </summary>
                Accepted = 4,

                /// <summary>
                /// Denotes that the consent hasn't been read yet.
                /// </summary>
                Unknown = 5,
            }

            /// <summary>
            /// The consent, snooze and counter values live under the user's notification key, and
            /// the consent value is also mirrored under the HKLM consent key. The test-device and
            /// eligibility values live under the HKLM policy key.
            /// </summary>
            public const string R_CONSENT_STATE = "ActiveCareConsentState";
            public const string R_SNOOZE_DURATION = "ActiveCareSnoozeDuration";
            public const string R_SNOOZE_TIME = "ActiveCareTimeSnoozed";
            public const string R_ENABLE_TEST_DEVICES = "AllowActiveCareTestDevices";
            public const string R_ACTIVECARE_ELIGIBLE = "ActiveCareEligible";
            public const string R_SNOOZE_COUNTER = "SnoozeCounter";

        }

        /// <summary>
        /// Total number of hash lines across the numbered embedded serial lists, counted on first
        /// read.
        /// </summary>
        public static int SerialsCount
        {
            get
            {
                if (_serialsCount == -1)
                {
                    try
                    {
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        // The unescaped dot matches any character. The test list
                        // signed_compressed_serials_test.txt is excluded because \d+ requires
                        // digits at that position.
                        List<string> resourceNames = assembly.GetManifestResourceNames().Where(x => Regex.Match(x, @"signed_compressed_serials_\d+.txt").Success).ToList()!;

                        // Starting from 0 here means a retry after a failure does not add onto -1.
                        _serialsCount = 0;
                        foreach (string resource in resourceNames)
                        {
                            using Stream stream = assembly.GetManifestResourceStream(resource)!;
                            using TextReader tr = new StreamReader(stream);

                            // Only the first line of each resource is decompressed and counted, so
                            // a resource whose decompressed text holds three hashes adds 3.
                            string? signature = tr.ReadLine().TrimEnd();
                            string? resourceContent = FileEncryption.DecompressResource(signature);
                            // SplitIntoArray splits on CRLF if present, otherwise on LF. If
                            // neither occurs it returns null, the Length read throws, and control
                            // goes to the catch.
                            _serialsCount += resourceContent.SplitIntoArray(new string[] { "\r\n", "\n" })!.Length;
                        }
                    }
                    catch
                    {
                        // Any failure discards the partial sum, so callers see -1 rather than a
                        // short count.
                        _serialsCount = -1;
                    }


                }

                return _serialsCount;
            }
        }

        /// <summary>
        /// Gets the Snooze counter as its value in the registry.
        /// Guards against if key hasn't been initialized.
        /// </summary>
        /// <returns></returns>
        public static int GetSnoozeCounterValue()
        {
            return GetSnoozeCounterValue(Constants.R_SNOOZE_COUNTER);
        }

        /// <summary>
        /// Reads the named snooze counter of the logged-on user.
        /// </summary>
        internal static int GetSnoozeCounterValue(string valueName)
        {
            // The user's hive is opened with write access, because a missing or non-numeric value
            // is replaced by a DWORD 0.
            try
            {
                using Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(true);
                using RegistryKey hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(Library.Constants.HK_NOTIF, true)!;
                object? snoozeCounterStringMaybe = hkeyUser.GetValue(valueName);
                // Guard against uninitialized keys
                if (snoozeCounterStringMaybe == null || !int.TryParse(snoozeCounterStringMaybe.ToString(), out int snoozeCount))
                {
                    // Create the registry key
                    hkeyUser.SetValue(valueName, 0, RegistryValueKind.DWord);
                    // Example: a stored value of "abc" fails int.TryParse, is overwritten with 0,
                    // and 0 is returned.
                    return 0;
                }
                else
                {
                    return snoozeCount;
                }
            }
            catch
            {
                // Any other failure also reports 0 but writes nothing, for instance when the
                // notification key does not exist and OpenSubKey yields null.
                return 0;
            }
        }

        /// <summary>
        /// This functions checks to see if the device is eligible to the Active Care Service. 
        /// It checks the secured HIDS hashes to test against.
        /// </summary>
        /// <returns>True if the device serial exists within the file and False otherwise.</returns>
        public static bool IsDeviceActiveCareEligible
        {
            get
            {
                // Once a bool has been parsed, later reads return it without touching the
                // registry.
                if (!_hasRetrievedCachedValue)
                {
                    bool fetchByHash = true;
                    object? eligibility = null;
                    try
                    {
                        using RegistryKey? hkeyMachine = Registry.LocalMachine.OpenSubKey(@"Software\Policies\IXVEVO\Consent", false);
                        // If the policy key is missing, hkeyMachine is null and this call throws.
                        // The first catch logs it and eligibility stays null.
                        eligibility = hkeyMachine.GetValue(Constants.R_ACTIVECARE_ELIGIBLE);
                        if (eligibility == null)
                        {
                            // Call eligilibility method to set value.
                            _ = GetDeviceEligibility();
                            // GetDeviceEligibility writes its result through CacheEligibility, so
                            // re-reading the same value picks it up. If that write failed, the
                            // value is still null.
                            eligibility = hkeyMachine.GetValue(Constants.R_ACTIVECARE_ELIGIBLE);
                        }
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to set registry value " + Constants.R_ACTIVECARE_ELIGIBLE + ". " + e.Message);
                    }

                    try
                    {
                        // Guard against unset/not existent key.
                        if (eligibility == null)
                        {
                            // Clearing fetchByHash marks the missing-value case, so it is logged
                            // only as a warning and not written to the Windows event log.
                            fetchByHash = false;
                            throw new Exception("Registry value " + Constants.R_ACTIVECARE_ELIGIBLE + " is not set.");
                        }

                        // Set the cache flag to determine if it has been retrieved before.
                        _isDeviceActiveCareEligible = bool.Parse(eligibility.ToString()!);
                        // Only a successful parse sets the flag. A missing or unparsable value
                        // leaves it false, so the next read retries the whole lookup.
                        _hasRetrievedCachedValue = true;
                    }
                    catch (Exception e)
                    {
                        // On error, assume false
                        LOG.Warn("Error during retrieving cached registry value. $" + e.Message);

                        // Reached only when the value existed but bool.Parse rejected it, for
                        // example "yes". That case also goes to the Application event log.
                        if (fetchByHash)
                        {
                            EventLog.WriteEntry("Application", "IXVEVO Notifications experienced an issue. Message: " + e.Message + "\n" + string.Format("Inner Exception: {0}", e.InnerException!), EventLogEntryType.Error);
                        }
                    }
                }
                return _isDeviceActiveCareEligible;
            }
        }

        /// <summary>
        /// Evaluates and caches the current device's eligibility.
        /// </summary>
        /// <returns></returns>
        public static bool GetDeviceEligibility()
        {
            // Avoid looping through the list in favour of a hash.
            string deviceSerial = Wmi.GetSingleValue<string>(@"root\cimv2:win32_bios", "SerialNumber");
            // Wmi.GetSingleValue throws ArgumentException when the BIOS class or property cannot
            // be read, and that exception propagates out of this overload.
            return GetDeviceEligibility(deviceSerial);
        }

        /// <summary>
        /// Evaluates and caches the given serial number as eligible or not.
        /// </summary>
        /// <param name="deviceSerial"></param>
        /// <returns></returns>
        public static bool GetDeviceEligibility(string deviceSerial)
        {
            // The hash is Base64 text, so entries in the lists must be stored in the same Base64
            // form to compare equal.
            string deviceSerialHash = FileEncryption.GetHashSha256(deviceSerial);
            // Convert.ToInt32 on a char yields its UTF-16 code, not a digit value: a hash starting
            // with 'A' selects signed_compressed_serials_65.txt. Base64 characters range from code
            // 43 ('+') to 122 ('z'), so the lists are sharded by that code.
            int resourceIndex = Convert.ToInt32(deviceSerialHash[0]);
            string resourceName = string.Format("IXVEVO.Notifications.Library.Resources.signed_compressed_serials_{0}.txt", resourceIndex);

            Assembly assembly = Assembly.GetExecutingAssembly();
            // The parameterless constructor verifies with the embedded public key.
            SignatureManager signatureManager = new();

            try
            {
                using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
                using TextReader tr = new StreamReader(stream);

                // The first line and the rest of the file are both passed to
                // VerifyContentWithSignature, and the first line is the one decompressed below.
                string signature = tr.ReadLine()!.Trim();
                string resourceContent = tr.ReadToEnd().Trim();

                if (!signatureManager.VerifyContentWithSignature(resourceContent, signature))
                {
                    // The throw lands in the general catch below, which logs it. Control then
                    // continues to the test-device lookup.
                    throw new UnauthorizedAccessException("Resource file " + resourceName + " was modified. Failed signature validation. Exiting.");
                }

                // The decompressed text holds one hash per line. FindWithBinarySearch needs these
                // lines sorted in string.Compare order, or hashes that are present can be missed.
                string[] lines = FileEncryption.DecompressResource(signature).SplitIntoArray(new string[] { "\r\n", "\n" })!;
                bool found = lines.FindWithBinarySearch(deviceSerialHash);
                if (found)
                {
                    GC.Collect();
                    CacheEligibility(true);
                    return true;
                }
            }
            catch (FileNotFoundException)
            {
                LOG.Error("File not found: " + resourceName);
            }
            catch (Exception e)
            {
                // Logs every other failure, including the ArgumentNullException from StreamReader
                // when a shard has no embedded resource and the stream is null. The lookup then
                // falls through to the test list.
                LOG.Error("Failed to determine device eligibility for ActiveCare. " + e.Message);
            }

            // Reached when the hash was not found in its shard or when the shard lookup failed.
            try
            {
                using RegistryKey hkeyTest = Registry.LocalMachine.OpenSubKey(@"Software\Policies\IXVEVO\Consent", false)!;
                // The test list is consulted only when this policy value parses as true, and
                // CreateLocalMachineKeys defaults it to true. A missing key or value throws and
                // ends in the catch below.
                if (bool.Parse(hkeyTest.GetValue(Constants.R_ENABLE_TEST_DEVICES)!.ToString()!))
                {
                    using Stream stream2 = assembly.GetManifestResourceStream("IXVEVO.Notifications.Library.Resources.signed_compressed_serials_test.txt")!;
                    using TextReader tr2 = new StreamReader(stream2);

                    string signature2 = tr2.ReadLine()!.Trim();
                    string resourceContent2 = tr2.ReadToEnd().Trim();

                    if (!signatureManager.VerifyContentWithSignature(resourceContent2, signature2))
                    {
                        throw new UnauthorizedAccessException("Resource file hashed_test_serials.txt was modified. Failed signature validation. Exiting.");
                    }

                    string[] lines2 = FileEncryption.DecompressResource(signature2).SplitIntoArray(new string[] { "\r\n", "\n" })!;
                    // The test list is searched linearly with Contains, so unlike the shards it
                    // need not be sorted.
                    bool found = lines2.Contains(deviceSerialHash);
                    if (found)
                    {
                        GC.Collect();
                        CacheEligibility(true);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Failed to read test device serial numbers. " + e.Message);
                // Returning here skips CacheEligibility, so the HKLM value stays unset and a later
                // IsDeviceActiveCareEligible read runs the full lookup again.
                return false;
            }

            // At this point, all checks have failed so the device isn't eligible.
            CacheEligibility(false);
            return false;
        }

        /// <summary>
        /// Determines whether the active care consent is accepted.
        /// </summary>
        /// <returns></returns>
        public static bool IsActiveCareConsentAccepted()
        {
            // Only the HKLM device value counts here. A user-level Accepted counts only after
            // CheckActiveCareNotificationStatus has mirrored it to HKLM.
            return GetDeviceConsentState() == Constants.ConsentState.Accepted;
        }

        /// <summary>
        /// Gets the consent state of the device, creating the device's Active Care key if non-existent.
        /// </summary>
        /// <returns></returns>
        private static Constants.ConsentState GetDeviceConsentState()
        {
            // CreateSubKey needs write access to HKLM. Without it, the catch returns Unknown.
            try
            {
                {
                    using RegistryKey hkeyMachine = Registry.LocalMachine.CreateSubKey(Library.Constants.HK_NOTIF_CONSENT, true)!;

                    // Create value if not there
                    object? value = hkeyMachine.GetValue(Constants.R_CONSENT_STATE);
                    // Unknown is written for later reads, but value itself stays null. The cast
                    // and parse below therefore throw, and the catch returns Unknown for this call
                    // too.
                    if (value == null)
                    {
                        hkeyMachine.SetValue(Constants.R_CONSENT_STATE, Constants.ConsentState.Unknown);
                    }

                    // Case-insensitive parse of the stored name. A numeric string such as "4" also
                    // parses, here to Accepted.
                    return (Constants.ConsentState)Enum.Parse(typeof(Constants.ConsentState), (string)value!, true);
                }
            }
            catch
            {
                return Constants.ConsentState.Unknown;
            }
        }

        /// <summary>
        /// Retrieves the User's consent configurations if applicable. Otherwise, creates a default profile
        /// to be stored within the registry.
        /// </summary>
        /// <returns></returns>
        private static UserConsent GetUserConsentState()
        {
            // All three values must be present and parseable. If any one is missing, the whole
            // state falls back to Unknown.
            try
            {
                using Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(false);
                using RegistryKey hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(Library.Constants.HK_NOTIF, false)!;
                // CreateCurrentUserKeys stores each value as a string through SetValue, which is
                // why each one is cast to string and parsed.
                Constants.ConsentState state = (Constants.ConsentState)Enum.Parse(typeof(Constants.ConsentState), (string)hkeyUser.GetValue(Constants.R_CONSENT_STATE)!, true);
                TimeSpan snoozeDuration = TimeSpan.Parse((string)hkeyUser.GetValue(Constants.R_SNOOZE_DURATION)!);
                DateTime snoozeTime = DateTime.Parse((string)hkeyUser.GetValue(Constants.R_SNOOZE_TIME)!);
                return new UserConsent(state, snoozeDuration, snoozeTime);

            }
            catch (Exception e)
            {
                LOG.Error("Failed to read from HKEY_CURRENT_USER during impersonation attempt. " + e.Message + ".");
                // The fallback snooze window is zero from now. It has no effect, because only the
                // Snoozed state consults isSnoozed.
                return new UserConsent(Constants.ConsentState.Unknown, TimeSpan.Zero, DateTime.Now);
            }
        }


        /// <summary>
        /// Runs the Application as if it were a notification.
        /// </summary>
        /// <param name="args">The arguments to pass into the Toast Notification.</param>
        /// <exception cref="ArgumentNullException">Thrown when null or empty arguments are passed.</exception>
        public static void RunActiveCareNotification(string args)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                throw new ArgumentNullException("Empty arguments passed into hpnotifications.exe. Will not run.");
            }

            try
            {
                // Makes sure the HKLM policy key exists before the eligibility lookup opens it
                // read-only. A failure is only logged and the run continues.
                CreateLocalMachineKeys();
            }
            catch (Exception e)
            {
                LOG.Error("Unable to create HKLM keys for Active Care Notification. " + e.Message);
            }

            // Any gate that returns false ends the run here without launching the toast process.
            if(!CheckActiveCareNotificationStatus()) { return; }

            // The exit code comes from the impersonator's launch of the toast executable as the
            // logged-on user.
            uint exitCode = ToastNotification.Run(args);
            LOG.Debug("ActiveCare notification exited with code " + exitCode + " with args \"" + args + "\".");

        }

        /// <summary>
        /// Checks to see if the device is already in Active Care and if it should be in Active Care
        /// </summary>
        /// <returns>
        /// true: Should show notification. false: Should not.
        /// </returns>
        private static bool CheckActiveCareNotificationStatus()
        {
            // What if user has already enrolled via Active Care?
            if(IsDeviceActiveCareEnrolled())
            {
                // An entitlement string already containing ActiveCare means no offer is needed.
                return false;
            }

            // Settle device eligibility.
            if(!IsDeviceActiveCareEligible) { return false; }

            // Settle Device Consent State
            var deviceState = GetDeviceConsentState();
            // Final answers at device level override anything in the user's hive.
            if (deviceState == Constants.ConsentState.Rejected || deviceState == Constants.ConsentState.Accepted)
            {
                // Stop showing/running Active Care Notifications.
                return false;
            }

            // Settle User Consent State
            UserConsent userConsent = GetUserConsentState();
            var userState = userConsent.consentState;
            // A final user answer is copied into HKLM. Later runs then stop at the device check,
            // and IsActiveCareConsentAccepted sees it.
            if (userState == Constants.ConsentState.Rejected || userState == Constants.ConsentState.Accepted)
            {
                // Propagate device consent for ACM
                using RegistryKey activeCareRegistry = Registry.LocalMachine.OpenSubKey(Library.Constants.HK_NOTIF_CONSENT, true)!;
                // Stored as the enum name, for example "Rejected", which matches what
                // GetDeviceConsentState parses.
                activeCareRegistry.SetValue(Constants.R_CONSENT_STATE, userState);

                // Stop showing/running Active Care Notifications.
                return false;
            }
            else if (userState == Constants.ConsentState.Snoozed)
            {
                // Still inside snoozeTime plus snoozeDuration, so nothing is shown.
                if (userConsent.isSnoozed)
                {
                    return false;
                }

                /**
                 * Reset registry values to be not snoozed.
                 * If the user has enough time snoozed, reset the snoozed allotted time.
                    */
                try
                {
                    using Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(true);
                    using RegistryKey hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(Library.Constants.HK_NOTIF, true)!;
                    // The snooze window has passed, so the user state goes back to New and the
                    // toast shows on this run.
                    hkeyUser.SetValue(Constants.R_CONSENT_STATE, Constants.ConsentState.New);
                }
                catch
                {
                    LOG.Error("Failed to reset snooze state for notification.");
                }

            }
            else if (userState == Constants.ConsentState.Unknown)
            {
                // Unknown also results when any of the three user values is missing or unparsable.
                // The toast still shows.
                LOG.Info("Unable to retrieve value of consent state. Will assume default behaviour.");
            }
            else if (userState == Constants.ConsentState.New)
            {
                using RegistryKey activeCareRegistry = Registry.LocalMachine.OpenSubKey(Library.Constants.HK_NOTIF_CONSENT, true)!;
                // New is mirrored to HKLM as well, replacing an Unknown that GetDeviceConsentState
                // may have written.
                activeCareRegistry.SetValue(Constants.R_CONSENT_STATE, userState);
            }
            else
            {
                // PANIC
                throw new Exception(string.Format("Unknown value for registry key {0}={1}", Constants.R_CONSENT_STATE, userState)!);
            }

            

            // Reached for an expired Snoozed, for Unknown and for New. Other parsed numbers, such
            // as "7", hit the throw above, which propagates out of RunActiveCareNotification.
            return true;
        }


        /// <summary>
        /// True only when the policy key exists and its DeviceEntitlement string contains
        /// "ActiveCare", compared case-sensitively.
        /// </summary>
        public static bool IsDeviceActiveCareEnrolled()
        {

            using RegistryKey? touchpointManagerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager")!;
            return touchpointManagerRegistry is not null && touchpointManagerRegistry.GetValue("DeviceEntitlement") is not null && (touchpointManagerRegistry.GetValue("DeviceEntitlement") as string)!.Contains("ActiveCare");
        }

        /// <summary>
        /// Creates the HKLM consent policy key and turns the test-device list on by default. An
        /// existing value, including false, is left unchanged. SetValue stores the bool as the
        /// string "True".
        /// </summary>
        public static void CreateLocalMachineKeys()
        {
            using RegistryKey hkeyTest = Registry.LocalMachine.CreateSubKey(@"Software\Policies\IXVEVO\Consent", true)!;
            if (hkeyTest.GetValue(Constants.R_ENABLE_TEST_DEVICES) == null)
            {
                hkeyTest.SetValue(Constants.R_ENABLE_TEST_DEVICES, true);
            }
        }

        /// <summary>
        /// Writes through Registry.CurrentUser of the running process, not the impersonated hive.
        /// Each value is seeded only when absent: New, the current time and a zero duration.
        /// </summary>
        public static void CreateCurrentUserKeys()
        {
            using RegistryKey activeCareRegistry = Registry.CurrentUser.CreateSubKey(Library.Constants.HK_NOTIF, true)!;
            if (activeCareRegistry.GetValue(Constants.R_CONSENT_STATE) == null)
            {
                activeCareRegistry.SetValue(Constants.R_CONSENT_STATE, Constants.ConsentState.New);
            }

            if (activeCareRegistry.GetValue(Constants.R_SNOOZE_TIME) == null)
            {
                activeCareRegistry.SetValue(Constants.R_SNOOZE_TIME, DateTime.Now);
            }

            if (activeCareRegistry.GetValue(Constants.R_SNOOZE_DURATION) == null)
            {
                activeCareRegistry.SetValue(Constants.R_SNOOZE_DURATION, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// IsDeviceActiveCareEligible reads this value back, stored as "True" or "False". If the
        /// policy key is missing, OpenSubKey returns null and the write throws, which is only
        /// logged.
        /// </summary>
        private static void CacheEligibility(bool state)
        {
            try
            {
                using RegistryKey hkeyTest = Registry.LocalMachine.OpenSubKey(@"Software\Policies\IXVEVO\Consent", true)!;
                hkeyTest.SetValue(Constants.R_ACTIVECARE_ELIGIBLE, state);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to cache eligibility for Active Care Notification. " + e.Message);
            }
        }

        /// <summary>
        /// Snapshot of the user's consent values. isSnoozed is fixed when the object is constructed
        /// and does not change afterwards.
        /// </summary>
        private class UserConsent
        {
            public ActiveCare.Constants.ConsentState consentState { get; private set; }

            public readonly bool isSnoozed;

            private readonly TimeSpan snoozeDuration;
            private readonly DateTime snoozeTime;

            public UserConsent(ActiveCare.Constants.ConsentState consentState, TimeSpan snoozeDuration, DateTime snoozeTime)
            {
                this.consentState = consentState;
                this.snoozeDuration = snoozeDuration;
                this.snoozeTime = snoozeTime;
                // Example: a snooze set at 10:00 with a 2-hour duration lasts until 12:00
                // inclusive. A zero duration ends the snooze at the moment it was set.
                this.isSnoozed = DateTime.Now <= snoozeTime.Add(snoozeDuration);
            }
        }
    }
}
