/*
 * Calls the service-side wrappers in-process and checks what the notification app they launch
 * leaves behind: toast files in the notification-centre folder and registry values. For ActiveCare
 * it checks that an eligible, undecided user gets a toast, and that a decided user's answer is
 * moved into the machine policy with no toast shown. Both wrappers' uninstallers are checked to
 * clear a toast that is showing. The library caches eligibility in private static fields, so
 * Dispose resets them by reflection along with the keys and the toast folder.
 */
using System;
using System.IO;
using System.Reflection;
using IXVEVO.Notifications.ActiveCare;
using IXVEVO.Notifications.TroubleshooterPopup;
using Microsoft.Win32;
using Pinvoke;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The wrappers start hpnotifications.exe as the user of the console session and read that
    /// user's hive; eligibility falls back to the device's serial from WMI.
    /// </summary>
    public class NotificationLaunchTests : IDisposable
    {
        private const string PolicyConsent = @"Software\Policies\IXVEVO\Consent";
        private const string NotifConsent = @"SOFTWARE\Policies\IXVEVO\Notifications\ServicesScan\Consent";
        private const string UserNotif = @"Software\IXVEVO\Notifications\ServicesScan";

        /// <summary>The notification app's folder in the notification centre (stubs/toasts).</summary>
        private static readonly string Toasts = Path.Combine(
            Environment.GetEnvironmentVariable("NOTIFICATION_CENTRE") is string centre && centre.Length > 0
                ? centre
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotificationCentre"),
            "hpnotifications");

        public void Dispose()
        {
            foreach (string key in new[] { PolicyConsent, NotifConsent })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(UserNotif, false);
            // The eligible device of a launch stays in the library's cache: start the next test afresh.
            foreach (string field in new[] { "_hasRetrievedCachedValue", "_isDeviceActiveCareEligible" })
            {
                // Both private static cache fields are set back to false; without this, a later
                // test would see the eligibility an earlier launch found.
                typeof(Notifications.Library.ActiveCare).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
            if (Directory.Exists(Toasts))
            {
                Directory.Delete(Toasts, true);
            }
        }

        /// <summary>
        /// Counts .xml files under the app's folder, subfolders included; the count is zero when
        /// the folder is missing.
        /// </summary>
        private static int ToastCount() =>
            Directory.Exists(Toasts) ? Directory.GetFiles(Toasts, "*.xml", SearchOption.AllDirectories).Length : 0;

        private static void SetEligible()
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyConsent);
            key.SetValue("ActiveCareEligible", "True");
        }

        [Fact]
        public void ActiveCareNotificationIsStartedAsTheConsoleUserOnAnEligibleUndecidedDevice()
        {
            SetEligible();

            // The wrapper takes all of the app's arguments as one command-line string.
            ActiveCareNotificationWrapper.RunActiveCareNotification("-n ActiveCare -d 0");

            // The app ran as the user: its keys are in the hive this process reads as HKCU.
            using RegistryKey user = Registry.CurrentUser.OpenSubKey(UserNotif);
            // The null-conditional read turns a missing key into a failed assertion rather than an
            // exception.
            Assert.Equal("New", user?.GetValue("ActiveCareConsentState"));
            Assert.Equal(1, ToastCount());
        }

        [Theory]
        [InlineData("Accepted")]
        [InlineData("Rejected")]
        public void ADecisionOfTheUserIsCopiedToThePolicyAndNotAskedAgain(string decision)
        {
            SetEligible();
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(UserNotif))
            {
                user.SetValue("ActiveCareConsentState", decision);
                // A stored decision with a zero snooze, recorded as of now, is the state an
                // earlier answer leaves for the wrapper to read.
                user.SetValue("ActiveCareSnoozeDuration", TimeSpan.Zero.ToString());
                user.SetValue("ActiveCareTimeSnoozed", DateTime.Now.ToString());
            }

            ActiveCareNotificationWrapper.RunActiveCareNotification("-n ActiveCare -d 0");

            using RegistryKey policy = Registry.LocalMachine.OpenSubKey(NotifConsent);
            Assert.Equal(decision, policy.GetValue("ActiveCareConsentState"));
            // A user who has decided is not asked again, so no toast is written.
            Assert.Equal(0, ToastCount());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheTroubleshooterToastIsShownAndEitherUninstallerClearsIt(bool activeCareWrapper)
        {
            TroubleshooterPopupNotificationWrapper.RunTroubleshooterNotification("-n TroubleshooterPopup -d 0");
            Assert.Equal(1, ToastCount());

            // Either wrapper's uninstaller reports success and removes the toast that the
            // Troubleshooter run showed.
            Assert.True(activeCareWrapper
                ? ActiveCareNotificationWrapper.RunNotificationUninstaller()
                : TroubleshooterPopupNotificationWrapper.RunNotificationUninstaller());
            Assert.Equal(0, ToastCount());
        }

        [Fact]
        public void WithoutThePolicyValueEligibilityIsReadFromTheDeviceAndNotCached()
        {
            // The policy key is there but holds no answer: the serial is read from WMI and, with
            // no vendor-signed serial list shipped, the device is not eligible.
            Registry.LocalMachine.CreateSubKey(PolicyConsent).Close();

            Assert.False(ActiveCareNotificationWrapper.IsDeviceActiveCareEligible());

            using RegistryKey policy = Registry.LocalMachine.OpenSubKey(PolicyConsent);
            // The answer found from the device is not written back into the policy value.
            Assert.Null(policy.GetValue("ActiveCareEligible"));
        }

        [Fact]
        public void TheConsoleUsersHiveIsThisProcesssOwnHkcuWhenItRunsAsThatUser()
        {
            // Writes through the impersonated console user's hive, then reads through this
            // process's HKCU. Seeing the same value proves the two are one hive when the tests run
            // as that user.
            using (Impersonator.Registry.ImpersonatedRegistryKey hkcu = Impersonator.Registry.OpenCurrentUser(true))
            using (RegistryKey key = hkcu.RegistryKey.CreateSubKey(UserNotif))
            {
                // The value is stored explicitly as a DWord, so it reads back as the boxed int 2.
                key.SetValue("SnoozeCounter", 2, RegistryValueKind.DWord);
            }

            using RegistryKey own = Registry.CurrentUser.OpenSubKey(UserNotif);
            Assert.Equal(2, own.GetValue("SnoozeCounter"));
        }
    }
}
