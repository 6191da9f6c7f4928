/*
 * Calls the wrappers' static query methods in-process against values placed directly in the
 * registry, without running the notification app. Eligibility comes from the machine policy and is
 * cached once parsed, consent from the machine's notification policy, enrollment from the device
 * entitlement list, and the snooze counters and Troubleshooter state from the user's key. Some of
 * these queries also write: a missing consent value becomes Unknown, and a counter that is not a
 * number is reset to 0. Dispose deletes every key a test touches and clears the library's
 * cached-eligibility flag, so each test parses afresh.
 */
using System;
using System.Reflection;
using IXVEVO.Notifications.ActiveCare;
using IXVEVO.Notifications.TroubleshooterPopup;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The 001 wrappers as the service calls them, over the 004 library and the registry.
    /// </summary>
    public class NotificationWrapperTests : IDisposable
    {
        private const string PolicyConsent = @"Software\Policies\IXVEVO\Consent";
        private const string NotifConsent = @"SOFTWARE\Policies\IXVEVO\Notifications\ServicesScan\Consent";
        private const string UserNotif = @"Software\IXVEVO\Notifications\ServicesScan";
        private const string TouchpointManager = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";

        public void Dispose()
        {
            foreach (string key in new[] { PolicyConsent, NotifConsent, TouchpointManager })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(UserNotif, false);
            // Only the has-retrieved flag is reset; with it false, the next test reads the policy
            // again instead of getting this test's cached answer.
            typeof(Notifications.Library.ActiveCare).GetField("_hasRetrievedCachedValue", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        private static void SetValue(RegistryKey hive, string key, string name, object value)
        {
            using RegistryKey k = hive.CreateSubKey(key);
            k.SetValue(name, value);
        }

        [Fact]
        public void ActiveCareEligibilityIsReadFromThePolicyValueAndCachedOnceParsed()
        {
            // No policy value and no signed serial lists shipped: not eligible, nothing cached.
            Assert.False(ActiveCareNotificationWrapper.IsDeviceActiveCareEligible());

            // A value that does not parse as a bool gives false and, as the next step shows, is
            // not cached.
            SetValue(Registry.LocalMachine, PolicyConsent, "ActiveCareEligible", "not a bool");
            Assert.False(ActiveCareNotificationWrapper.IsDeviceActiveCareEligible());

            SetValue(Registry.LocalMachine, PolicyConsent, "ActiveCareEligible", "True");
            // "True" parses, so this answer is the one that gets cached.
            Assert.True(ActiveCareNotificationWrapper.IsDeviceActiveCareEligible());

            // Parsed once, the answer is kept for the life of the process.
            SetValue(Registry.LocalMachine, PolicyConsent, "ActiveCareEligible", "False");
            // The policy now says False, but the true cached by the previous call is still
            // returned.
            Assert.True(ActiveCareNotificationWrapper.IsDeviceActiveCareEligible());
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("Accepted", true)]
        [InlineData("accepted", true)]
        [InlineData("Rejected", false)]
        [InlineData("garbage", false)]
        public void ActiveCareConsentIsTheDevicePolicyState(string state, bool accepted)
        {
            if (state != null)
            {
                SetValue(Registry.LocalMachine, NotifConsent, "ActiveCareConsentState", state);
            }

            // The check ignores case, so "accepted" counts; only an accepted state gives true,
            // while Rejected and unrecognised text give false.
            Assert.Equal(accepted, ActiveCareNotificationWrapper.IsActiveCareConsentAccepted());
            // A missing value is created as Unknown.
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(NotifConsent);
            // A value that was already present is left exactly as it was stored.
            Assert.Equal(state ?? "Unknown", key.GetValue("ActiveCareConsentState"));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("Support", false)]
        [InlineData("Support,ActiveCare", true)]
        public void EnrollmentIsAnActiveCareDeviceEntitlement(string entitlement, bool enrolled)
        {
            if (entitlement != null)
            {
                SetValue(Registry.LocalMachine, TouchpointManager, "DeviceEntitlement", entitlement);
            }

            // The entitlement is a comma-separated list, and only a list naming ActiveCare enrolls
            // the device; both wrappers give the same answer.
            Assert.Equal(enrolled, ActiveCareNotificationWrapper.IsDeviceActiveCareEnrolled());
            Assert.Equal(enrolled, TroubleshooterPopupNotificationWrapper.IsDeviceActiveCareEnrolled());
        }

        [Theory]
        [InlineData("SnoozeCounter", null, 0)]
        [InlineData("SnoozeCounter", "not a number", 0)]
        [InlineData("TroubleshooterPopupSnoozeCounter", 3, 3)]
        [InlineData("TroubleshooterPopupSnoozeCounter", "x", 0)]
        public void SnoozeCounterIsReadFromTheUserAndResetWhenNotANumber(string name, object stored, int expected)
        {
            // The user's key is created first, as the notification app creates it before any
            // counter is read.
            Registry.CurrentUser.CreateSubKey(UserNotif).Close();
            if (stored != null)
            {
                SetValue(Registry.CurrentUser, UserNotif, name, stored);
            }

            // ActiveCare's counter is named SnoozeCounter, while the Troubleshooter's carries its
            // prefix.
            int count = name == "SnoozeCounter"
                ? ActiveCareNotificationWrapper.GetSnoozeCounterValue()
                : TroubleshooterPopupNotificationWrapper.GetSnoozeCounterValue();

            Assert.Equal(expected, count);
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(UserNotif);
            // The value is written back as it was read, or as 0 when it was missing or not a
            // number; Convert.ToInt32 accepts either a stored number or its text.
            Assert.Equal(expected, Convert.ToInt32(key.GetValue(name)));
        }

        [Fact]
        public void TroubleshooterStateIsReadFromTheUserAndThePolicy()
        {
            // Nothing recorded yet: never null, and no dates.
            Assert.Equal("Unknown", TroubleshooterPopupNotificationWrapper.GetPopupConsentState());
            Assert.Equal("Unknown", TroubleshooterPopupNotificationWrapper.GetUserConsentState());
            Assert.Equal(DateTime.MinValue, TroubleshooterPopupNotificationWrapper.GetSnoozeUtilTime());
            Assert.Equal(DateTime.MinValue, TroubleshooterPopupNotificationWrapper.ReappearAfterDays());

            // As the notification app writes them.
            SetValue(Registry.LocalMachine, NotifConsent, "TroubleshooterPopupConsentState", "Rejected");
            // The user's state is stored in lowercase here, and the wrapper returns it
            // capitalised.
            SetValue(Registry.CurrentUser, UserNotif, "TroubleshooterPopupConsentState", "snoozed");
            SetValue(Registry.CurrentUser, UserNotif, "TroubleshooterPopupTimeSnoozedUntil", "04-05-2026 14:30:00");
            SetValue(Registry.CurrentUser, UserNotif, "TroubleshooterPopupReappearAfterDays", "not a date");

            // The popup state is checked with Contains, so the returned text may hold more than
            // the stored value.
            Assert.Contains("Rejected", TroubleshooterPopupNotificationWrapper.GetPopupConsentState());
            Assert.Equal("Snoozed", TroubleshooterPopupNotificationWrapper.GetUserConsentState());
            DateTime until = TroubleshooterPopupNotificationWrapper.GetSnoozeUtilTime();
            // The stored text is read day first, as the app writes it, and returned as a UTC time,
            // which the Kind check confirms.
            Assert.Equal(new DateTime(2026, 5, 4, 14, 30, 0, DateTimeKind.Utc), until);
            Assert.Equal(DateTimeKind.Utc, until.Kind);
            // A reappear value that cannot be parsed falls back to DateTime.MinValue, just as an
            // absent one does.
            Assert.Equal(DateTime.MinValue, TroubleshooterPopupNotificationWrapper.ReappearAfterDays());
        }
    }
}
