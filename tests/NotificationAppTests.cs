/*
 * Drives the notification app as a separate Mono process and checks only what it leaves behind:
 * toast XML files in the app's notification-centre folder and values under the user's and the
 * machine's registry keys. Run starts the process with quoted arguments and waits up to a minute,
 * and Click adds the toast-activation arguments that a button press passes. Each test seeds the
 * folder or the registry, runs the app once or several times in order, then reads back through
 * ShownToasts and UserValue. The constructor and Dispose bracket every test, so keys and toast
 * files never carry over from one test to the next.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// hpnotifications.exe run as its own process under Mono, as the wrappers and a click start it:
    /// its toasts land in the notification-centre folder (stubs/toasts), its answers in the registry.
    /// </summary>
    public class NotificationAppTests : IDisposable
    {
        private const string PolicyConsent = @"Software\Policies\IXVEVO\Consent";
        private const string NotifConsent = @"SOFTWARE\Policies\IXVEVO\Notifications\ServicesScan\Consent";
        private const string UserNotif = @"Software\IXVEVO\Notifications\ServicesScan";

        /// <summary>
        /// The app is looked for beside the test assembly, so the build must copy it into the test
        /// output folder.
        /// </summary>
        private static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(NotificationAppTests).Assembly.Location), "hpnotifications.exe");

        /// <summary>The app's folder in the notification centre.</summary>
        private static readonly string Toasts = Path.Combine(
            Environment.GetEnvironmentVariable("NOTIFICATION_CENTRE") is string centre && centre.Length > 0
                ? centre
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotificationCentre"),
            "hpnotifications");

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test in the class
        /// and Dispose runs after it.
        /// </summary>
        public NotificationAppTests()
        {
            // The user's key exists before any click, as the run that showed the toast made it.
            Registry.CurrentUser.CreateSubKey(UserNotif).Close();
        }

        /// <summary>
        /// DeleteSubKeyTree with false does not throw when a key is already gone, so cleanup works
        /// whatever a test left behind.
        /// </summary>
        public void Dispose()
        {
            foreach (string key in new[] { PolicyConsent, NotifConsent })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(UserNotif, false);
            if (Directory.Exists(Toasts))
            {
                Directory.Delete(Toasts, true);
            }
        }

        /// <summary>Runs the app and waits for it to exit; a process left waiting fails the test.</summary>
        private static void Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that one holding spaces, such as
            // "Action=activate; Notification=ActiveCare", reaches the app as a single argument.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using Process p = Process.Start(start);
            // Standard error is drained in the background so the child cannot block on a full pipe
            // while the test waits for it to exit.
            p.StandardError.ReadToEndAsync();
            // The wait is 60000 ms, one minute; a process still running then is killed before the
            // test fails, so it does not outlive the test.
            if (!p.WaitForExit(60000))
            {
                p.Kill();
                Assert.Fail("hpnotifications " + string.Join(" ", args) + " did not exit");
            }
        }

        /// <summary>
        /// Builds the arguments a button press passes: Click("ActiveCare", "snooze") runs the app
        /// with -ToastActivated and "Action=snooze; Notification=ActiveCare", followed by any extra
        /// inputs such as "time=hour".
        /// </summary>
        private static void Click(string notification, string action, params string[] inputs) =>
            Run(new[] { "-ToastActivated", $"Action={action}; Notification={notification}" }.Concat(inputs).ToArray());

        /// <summary>
        /// Returns the text of every .xml file under the folder, subfolders included, so a test can
        /// count toasts and search their buttons; a missing folder counts as no toasts.
        /// </summary>
        private static string[] ShownToasts() =>
            Directory.Exists(Toasts) ? Directory.GetFiles(Toasts, "*.xml", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray() : new string[0];

        /// <summary>
        /// The key must exist, since OpenSubKey returns null for a missing key; the constructor
        /// creates it, and where a test deletes it the app's run has to create it again. A value
        /// that is not set reads as null.
        /// </summary>
        private static object UserValue(string name)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(UserNotif);
            return key.GetValue(name);
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, and SetValue picks the registry kind from the
        /// value's type: an int is stored as a DWord, a string as text.
        /// </summary>
        private static void SetValue(RegistryKey hive, string key, string name, object value)
        {
            using RegistryKey k = hive.CreateSubKey(key);
            k.SetValue(name, value);
        }

        [Fact]
        public void ActiveCareWritesTheUsersKeysAndShowsTheConsentToastOnlyOnAnEligibleDevice()
        {
            // With the key removed, the run has to create it itself, which the assertions below
            // then prove.
            Registry.CurrentUser.DeleteSubKeyTree(UserNotif, false);

            // Without the eligibility value the app still records the user's state with a zero
            // snooze (TimeSpan.Zero prints as 00:00:00), but shows no toast.
            Run("-n", "ActiveCare", "-d", "0");
            Assert.Equal("New", UserValue("ActiveCareConsentState"));
            Assert.Equal("00:00:00", UserValue("ActiveCareSnoozeDuration"));
            Assert.Empty(ShownToasts());

            // Once the policy marks the device eligible, the same run shows one toast whose button
            // activates ActiveCare.
            SetValue(Registry.LocalMachine, PolicyConsent, "ActiveCareEligible", "True");
            Run("-n", "ActiveCare", "-d", "0");
            Assert.Contains("Action=activate; Notification=ActiveCare", Assert.Single(ShownToasts()));
        }

        [Fact]
        public void AToastInTheCentreHoldsBackTheNextUntilTheAppIsUninstalled()
        {
            SetValue(Registry.LocalMachine, PolicyConsent, "ActiveCareEligible", "True");

            Run("-n", "TroubleshooterPopup", "-d", "0");
            Assert.Contains("Action=download; Notification=TroubleshooterPopup", Assert.Single(ShownToasts()));
            Assert.Equal("New", UserValue("TroubleshooterPopupConsentState"));

            // ActiveCare is eligible by now, yet the Troubleshooter toast still in the folder
            // keeps it from showing.
            Run("-n", "ActiveCare", "-d", "0");
            Assert.Contains("Notification=TroubleshooterPopup", Assert.Single(ShownToasts()));

            // The -u run empties the app's folder, after which the ActiveCare toast can show.
            Run("-u");
            Assert.Empty(ShownToasts());

            Run("-n", "ActiveCare", "-d", "0");
            Assert.Contains("Notification=ActiveCare", Assert.Single(ShownToasts()));
        }

        /// <summary>
        /// Each click that leads on shows the next toast in place of the last, named here by one of
        /// its buttons. Watch and Learn open a page first: Mono cannot shell-open a URL, and the
        /// exception, after the base toast is back, ends the process.
        /// </summary>
        [Theory]
        [InlineData("ActiveCare", "activate", "Action=exit; Notification=ActiveCare", "Accepted")]
        [InlineData("ActiveCare", "snooze", "Action=reschedule; Notification=ActiveCare", null)]
        [InlineData("ActiveCare", "return", "Action=activate; Notification=ActiveCare", null)]
        [InlineData("ActiveCare", "watch", "Action=watch; Notification=ActiveCare", null)]
        [InlineData("ActiveCare", "learn", "Action=learn; Notification=ActiveCare", null)]
        [InlineData("TroubleshooterPopup", "snooze", "Action=reschedule; Notification=TroubleshooterPopup", null)]
        [InlineData("TroubleshooterPopup", "return", "Action=download; Notification=TroubleshooterPopup", null)]
        [InlineData("TroubleshooterPopup", "learn", "Action=download; Notification=TroubleshooterPopup", null)]
        public void AClickShowsTheNextToastInPlaceOfTheLast(string notification, string action, string nextButton, string consent)
        {
            // One base toast is seeded first; Assert.Single afterwards shows that the click's
            // toast replaced it rather than being added beside it.
            Directory.CreateDirectory(Path.Combine(Toasts, "HPConsentNotification"));
            File.WriteAllText(Path.Combine(Toasts, "HPConsentNotification", "hp-popup-base.xml"), "<toast />");

            Click(notification, action);

            Assert.Contains(nextButton, Assert.Single(ShownToasts()));
            // Only accepting through activate records a state; every other click leaves the value
            // unset, so it reads back as null.
            Assert.Equal(consent, UserValue(notification + "ConsentState"));
        }

        [Theory]
        [InlineData("Action=exit; Notification=ActiveCare")]
        [InlineData("Action=exit; Notification=TroubleshooterPopup")]
        [InlineData("Action=exit")]
        public void ExitAndAnArgumentWithoutNotificationClearTheCentre(string argument)
        {
            // The seeded file stands for any toast the app has shown; each argument, including one
            // that names no notification, removes it.
            Directory.CreateDirectory(Toasts);
            File.WriteAllText(Path.Combine(Toasts, "shown.xml"), "<toast />");

            Run("-ToastActivated", argument);

            Assert.Empty(ShownToasts());
        }

        /// <summary>
        /// The chosen time snoozes for its duration, "never" rejects for good; a Troubleshooter
        /// rejection is copied to the machine's policy key, which the service created.
        /// </summary>
        [Theory]
        [InlineData("ActiveCare", "hour", "Snoozed", "01:00:00")]
        [InlineData("ActiveCare", "week", "Snoozed", "7.00:00:00")]
        [InlineData("ActiveCare", "never", "Rejected", null)]
        [InlineData("TroubleshooterPopup", "day", "Snoozed", "1.00:00:00")]
        [InlineData("TroubleshooterPopup", "never", "Rejected", null)]
        public void RescheduleSnoozesForTheChosenTimeOrRejects(string notification, string time, string consent, string duration)
        {
            // The policy key is created up front, as the service does, because the app writes a
            // Troubleshooter rejection into it.
            Registry.LocalMachine.CreateSubKey(NotifConsent).Close();
            Directory.CreateDirectory(Toasts);
            File.WriteAllText(Path.Combine(Toasts, "snooze.xml"), "<toast />");

            Click(notification, "reschedule", "time=" + time);

            Assert.Equal(consent, UserValue(notification + "ConsentState"));
            // Durations are TimeSpan strings: "7.00:00:00" is seven days and "1.00:00:00" one day;
            // a rejection writes none.
            Assert.Equal(duration, UserValue(notification + "SnoozeDuration"));
            Assert.Empty(ShownToasts());
            if (notification == "TroubleshooterPopup")
            {
                using RegistryKey policy = Registry.LocalMachine.OpenSubKey(NotifConsent);
                // The policy holds the state only after a rejection; a snooze leaves it unset.
                Assert.Equal(consent == "Rejected" ? consent : null, policy.GetValue("TroubleshooterPopupConsentState"));
                if (duration != null)
                {
                    // The snooze end is stored as day-month-year text and parsed with the
                    // invariant culture, so the machine's culture cannot change how it is read.
                    DateTime until = DateTime.ParseExact((string)UserValue("TroubleshooterPopupTimeSnoozedUntil"), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    // A day's snooze ends one day after the click. The window allows two minutes
                    // for starting the process, and the end cannot lie later than one day from now
                    // because it was written earlier.
                    Assert.InRange(until, DateTime.UtcNow.AddDays(1).AddMinutes(-2), DateTime.UtcNow.AddDays(1));
                }
            }
        }

        [Theory]
        [InlineData("ActiveCare", "SnoozeCounter", null, 1)]
        [InlineData("ActiveCare", "SnoozeCounter", 2, 3)]
        [InlineData("ActiveCare", "SnoozeCounter", "two", 1)]
        [InlineData("TroubleshooterPopup", "TroubleshooterPopupSnoozeCounter", "4", 5)]
        public void SnoozeCountsUpAndRestartsFromAValueThatIsNotANumber(string notification, string counter, object before, int after)
        {
            if (before != null)
            {
                // An int is stored as a DWord and a string as text, so both stored forms of the
                // counter are covered.
                SetValue(Registry.CurrentUser, UserNotif, counter, before);
            }

            Click(notification, "snooze");

            // Assert.Equal compares against a boxed int, so the app must write the counter back as
            // a number. A stored "4" becomes 5, while "two" does not parse and the count restarts
            // as if no value were there, giving 1.
            Assert.Equal(after, UserValue(counter));
        }

        /// <summary>
        /// The download cannot be reached from here: the handler falls back to the download page
        /// (which Mono cannot open) and the app's toasts are cleared either way.
        /// </summary>
        [Fact]
        public void DownloadRecordsTheAnswerAndClearsTheCentre()
        {
            Directory.CreateDirectory(Toasts);
            File.WriteAllText(Path.Combine(Toasts, "shown.xml"), "<toast />");

            Click("TroubleshooterPopup", "download");

            // The answer is recorded even though the download itself cannot run under Mono.
            Assert.Equal("Downloaded", UserValue("TroubleshooterPopupConsentState"));
            Assert.Empty(ShownToasts());
        }
    }
}
