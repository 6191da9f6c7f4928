/*
 * Shows a consent prompt as a Windows toast and handles the buttons pressed on it. Run checks
 * whether a popup may appear and then shows the base toast. Each button carries an action value
 * that OnActivated looks up in actionRouter. Handlers record the choice in the current user's
 * registry key, show a follow-up toast (a confirmation or a snooze picker), or show the base toast
 * again. Every toast is shown with the same tag and group, so each one replaces the last.
 * OnActivated always ends by calling Program.ExitNotification, so the process can finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Toolkit = Microsoft.Toolkit.Uwp.Notifications;
using IXVEVO.Notifications.Library;
using static IXVEVO.Notifications.Library.Constants;
using IXVEVO.Notifications.Library.Pinvoke;
using Microsoft.Win32;
using IXVEVO.Notifications.Resources;

namespace IXVEVO.Notifications
{
    public static class ActiveCareConsentToast
    {
        /// <summary>
        /// Every toast from ShowToast uses this tag, together with GROUP, so showing a new toast
        /// replaces the current one instead of adding another to Action Center.
        /// </summary>
        public const string TAG_BASE = "hp-popup-base";
        private const string GROUP = "HPConsentNotification";
        /// <summary>
        /// Maps the lowercased value of a toast's "action" argument to its handler. The keys must
        /// match the Action= values built into the buttons below. A value with no entry makes the
        /// indexer in OnActivated throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, Action<Toolkit.ToastNotificationActivatedEventArgsCompat>> actionRouter = new Dictionary<string, Action<Toolkit.ToastNotificationActivatedEventArgsCompat>>()
        {
            {"activate", Accept},
            {"snooze", Snooze},
            {"reschedule",Reschedule},
            {"return", Return},
            {"exit", Exit},
            {"watch", Watch},
            {"learn", Learn}
        };

        // Declare static URIs for use in images
        private static readonly Uri imageUri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images\hphero.png"));
        /// <summary>
        /// Like imageUri, these paths are resolved once, when the class is first used, from the
        /// folder of the running executable.
        /// </summary>
        private static readonly Uri activateUri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images\Circle-Tick.png"));
        private static readonly Uri infoUri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images\Circle-Info.png"));
        private static readonly Uri watchUri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images\Circle-Watch.png"));
        private static readonly Uri snoozeUri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images\Clock.png"));

        /// <summary>
        /// Entry point used by Program's notifRouter. The base toast appears only if every check in
        /// CanShowPopup passes.
        /// </summary>
        public static void Run()
        {
            // This runs before the eligibility check, so it happens even when no toast is shown.
            ActiveCare.CreateCurrentUserKeys();
            if (CanShowPopup())
            {
                ShowBaseNotif();
            }
        }

        /// <summary>
        /// Called through Program's notifActivatorRouter when a button carrying
        /// Notification=ActiveCare is pressed.
        /// </summary>
        public static void OnActivated(Toolkit.ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            // Button arguments look like "Action=snooze; Notification=ActiveCare". Only the first
            // key equal to "action", ignoring case, is used, and its value is lowercased before
            // the lookup.
            var arguments = Toolkit.ToastArguments.Parse(toastArgs.Argument);
            foreach (var arg in arguments)
            {
                // Fetch the action from the toast argument
                if (arg.Key.ToLower() == "action")
                {
                    var actionName = arg.Value.ToLower();

                    // Invoke the action on the action router
                    actionRouter[actionName](toastArgs);
                    break;
                }
            }
            // Wait for notif response to be checked
            System.Threading.Thread.Sleep(500);
            // Completes the awaiter that Program's Main waits on, which lets a toast-activated
            // process end after the handler has run.
            Program.ExitNotification();
        }

        /// <summary>
        /// Builds the main prompt with four buttons. Each button runs in the background and leaves
        /// the toast pending an update, so the toast that follows it can take its place. silent is
        /// true only when Return shows the prompt again after Go Back.
        /// </summary>
        private static Toolkit.ToastContentBuilder GenerateBaseContent(bool silent = false)
        {
            var toast = new Toolkit.ToastContentBuilder()
                .AddHeroImage(imageUri)
                .AddHeader("ActiveCareConsent", Strings.consent_base_header, string.Empty)
                .AddText(Strings.consent_base_title)
                .AddText(Strings.consent_base_body)
                .AddAttributionText(Strings.consent_service_learn)
                .SetToastScenario(Toolkit.ToastScenario.Reminder)

                // Button #1: Yes, Please!
                .AddButton(new Toolkit.ToastButton(Strings.consent_action_activate, $"Action=activate; Notification={Service.ActiveCare}")
                {
                    ImageUri = activateUri.ToString(),
                    //Background activation used so the notif thread doesnt close between actions
                    ActivationType = Toolkit.ToastActivationType.Background,

                    //After the user clicks the button, keep the toast pending an update
                    ActivationOptions = new Toolkit.ToastActivationOptions()
                    {
                        AfterActivationBehavior = Toolkit.ToastAfterActivationBehavior.PendingUpdate
                    },
                })

                // Button #2: Not Right Now
                .AddButton(new Toolkit.ToastButton(Strings.consent_action_snooze, $"Action=snooze; Notification={Service.ActiveCare}")
                {
                    ImageUri = snoozeUri.ToString(),
                    //Background activation used so the notif thread doesnt close between actions
                    ActivationType = Toolkit.ToastActivationType.Background,

                    //After the user clicks the button, keep the toast pending an update
                    ActivationOptions = new Toolkit.ToastActivationOptions()
                    {
                        AfterActivationBehavior = Toolkit.ToastAfterActivationBehavior.PendingUpdate
                    },
                })

                // Button #3: Watch Introduction
                .AddButton(new Toolkit.ToastButton(Strings.consent_action_watch, $"Action=watch; Notification={Service.ActiveCare}")
                {
                    ImageUri = watchUri.ToString(),
                    //Background activation used so the notif thread doesnt close between actions
                    ActivationType = Toolkit.ToastActivationType.Background,

                    //After the user clicks the button, keep the toast pending an update
                    ActivationOptions = new Toolkit.ToastActivationOptions()
                    {
                        AfterActivationBehavior = Toolkit.ToastAfterActivationBehavior.PendingUpdate
                    },
                })

                // Button #4: Service Information
                .AddButton(new Toolkit.ToastButton(Strings.consent_action_information, $"Action=learn; Notification={Service.ActiveCare}")
                {
                    ImageUri = infoUri.ToString(),
                    //Background activation used so the notif thread doesnt close between actions
                    ActivationType = Toolkit.ToastActivationType.Background,

                    //After the user clicks the button, keep the toast pending an update
                    ActivationOptions = new Toolkit.ToastActivationOptions()
                    {
                        AfterActivationBehavior = Toolkit.ToastAfterActivationBehavior.PendingUpdate
                    },
                });
            // Without this, the default toast sound plays each time the prompt is shown.
            if (silent)
            {
                toast.AddAudio(new Toolkit.ToastAudio() { Silent = true });
            }
            return toast;
        }

        /// <summary>
        /// A short, silent toast with one Okay button. Its "exit" action uninstalls the toasts
        /// through Exit.
        /// </summary>
        private static Toolkit.ToastContentBuilder GenerateConfirmationContent()
        {
            var toast = new Toolkit.ToastContentBuilder()
                .AddAudio(new Toolkit.ToastAudio() { Silent = true });
            toast.SetToastScenario(Toolkit.ToastScenario.Default);
            toast.SetToastDuration(Toolkit.ToastDuration.Short);
            return toast
                .AddHeroImage(imageUri)
                .AddText(Strings.consent_confirm_title)

                // Button #1: Okay
                .AddButton(Strings.consent_action_okay, Toolkit.ToastActivationType.Background, $"Action=exit; Notification={Service.ActiveCare}");
        }

        /// <summary>
        /// Snooze picker. The selection box id "time" is read back by Reschedule through
        /// UserInput["time"], and the item ids must match the cases in GetTimeSpan. "never" matches
        /// none of them, so it becomes a rejection.
        /// </summary>
        private static Toolkit.ToastContentBuilder GenerateSnoozeContent()
        {
            var toast = new Toolkit.ToastContentBuilder()
                .AddAudio(new Toolkit.ToastAudio() { Silent = true });
            toast.SetToastScenario(Toolkit.ToastScenario.Reminder);

            return toast
                .AddHeroImage(imageUri)
                .AddText(Strings.consent_reminder)

                .AddToastInput(new Toolkit.ToastSelectionBox("time")
                {
                    DefaultSelectionBoxItemId = "hour",
                    Items =
                    {
                        new Toolkit.ToastSelectionBoxItem("hour", Strings.consent_reminder_hour),
                        new Toolkit.ToastSelectionBoxItem("day", Strings.consent_reminder_day),
                        new Toolkit.ToastSelectionBoxItem("week", Strings.consent_reminder_week),
                        new Toolkit.ToastSelectionBoxItem("never",Strings.consent_reminder_never)
                    }
                })

                // Button #1: Okay
                .AddButton(Strings.consent_action_okay, Toolkit.ToastActivationType.Background, $"Action=reschedule; Notification={Service.ActiveCare}")

                // Button #2: Go Back
                .AddButton(new Toolkit.ToastButton(Strings.consent_action_back, $"Action=return; Notification={Service.ActiveCare}")
                {
                    ActivationType = Toolkit.ToastActivationType.Background,

                    //After the user clicks the button, keep the toast pending an update
                    ActivationOptions = new Toolkit.ToastActivationOptions()
                    {
                        AfterActivationBehavior = Toolkit.ToastAfterActivationBehavior.PendingUpdate
                    },
                });
        }

        /// <summary>
        /// Displays any of the three toasts under the shared tag and group. Mirroring to other
        /// devices is turned off.
        /// </summary>
        private static void ShowToast(Toolkit.ToastContentBuilder toast)
        {
            Toolkit.CustomizeToast c = null;
            try
            {
                c = new Toolkit.CustomizeToast(_toast =>
                {
                    _toast.Tag = TAG_BASE;
                    _toast.Group = GROUP;
                    _toast.ExpiresOnReboot = true;
                    _toast.SuppressPopup = false;
                    _toast.NotificationMirroring = Windows.UI.Notifications.NotificationMirroring.Disabled;
                    _toast.Priority = Windows.UI.Notifications.ToastNotificationPriority.Default;
                });
				// If this Show or the setup above it throws, the catch shows the same content
				// again without ExpiresOnReboot.
				toast.Show(c);		
            }
            // Fall back to a toast without ExpiresOnReboot
            catch
            {
                // Fallback settings: the same as above except ExpiresOnReboot. An exception here
                // is not caught and passes to the caller.
                c = new Toolkit.CustomizeToast(_toast =>
                {
                    _toast.Tag = TAG_BASE;
                    _toast.Group = GROUP;
                    _toast.SuppressPopup = false;
                    _toast.NotificationMirroring = Windows.UI.Notifications.NotificationMirroring.Disabled;
                    _toast.Priority = Windows.UI.Notifications.ToastNotificationPriority.Default;
                });
				toast.Show(c);		
            }
        }

        /// <summary>
        /// delay is in seconds. With the default of 1, the thread sleeps 1000 ms after the toast
        /// appears. A delay of 0 skips the wait.
        /// </summary>
        public static void ShowBaseNotif(bool silent = false, int delay = 1)
        {
            ShowToast(GenerateBaseContent(silent));
            // A short delay in creating the notification to allow the audio to complete playing
            System.Threading.Thread.Sleep(delay * 1000);
        }

        private static void ShowConfirmationNotif()
        {
            ShowToast(GenerateConfirmationContent());
        }

        private static void ShowSnoozeNotif()
        {
            ShowToast(GenerateSnoozeContent());
        }

        /// <summary>
        /// Handler for "activate". It stores the Accepted consent state and then replaces the
        /// prompt with the confirmation toast.
        /// </summary>
        private static void Accept(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(HK_NOTIF, true))
            {
                regkey.SetValue(ActiveCare.Constants.R_CONSENT_STATE, ActiveCare.Constants.ConsentState.Accepted);
                EventLog.WriteEntry("Application", "Wrote user accepted response successfuly.", EventLogEntryType.Information);
            }
            ShowConfirmationNotif();
        }

        /// <summary>
        /// Handler for "snooze". It counts how often the user chose Not Right Now and then shows
        /// the snooze picker. The picker appears even if updating the counter failed, because
        /// ShowSnoozeNotif is outside the try.
        /// </summary>
        private static void Snooze(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            try
            {
                using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(HK_NOTIF, true))
                {
                    var snoozeCounter = regkey.GetValue(ActiveCare.Constants.R_SNOOZE_COUNTER);
                    // A missing value means this is the first snooze, so the counter starts at 1.
                    if (snoozeCounter == null)
                    {
                        EventLog.WriteEntry("Application", "Snooze Counter initialized to 1", EventLogEntryType.Information);
                        regkey.SetValue(ActiveCare.Constants.R_SNOOZE_COUNTER, 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        int parsedSnoozeCounter;
                        // The stored value is read through its string form. A stored 3 becomes 4.
                        // A value that does not parse as an int, such as an empty string, resets
                        // the counter to 1.
                        if (int.TryParse(snoozeCounter.ToString(), out parsedSnoozeCounter))
                        {
                            EventLog.WriteEntry("Application", "Snooze Counter incremented by 1", EventLogEntryType.Information);
                            regkey.SetValue(ActiveCare.Constants.R_SNOOZE_COUNTER, parsedSnoozeCounter + 1, RegistryValueKind.DWord);
                        }
                        else
                        {
                            EventLog.WriteEntry("Application", "Snooze Counter value is not a valid integer, resetting it to 1", EventLogEntryType.Error);
                            regkey.SetValue(ActiveCare.Constants.R_SNOOZE_COUNTER, 1, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged, so opening or writing the key never stops the picker
                // from appearing.
                EventLog.WriteEntry("Application", "Exception in incrementing snooze counter " + ex.Message, EventLogEntryType.Error);
            }
            ShowSnoozeNotif();
        }
        

        /// <summary>
        /// Handler for the picker's Okay button. The chosen item id decides between rejecting
        /// consent and snoozing.
        /// </summary>
        private static void Reschedule(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            try
            {
                TimeSpan? t = GetTimeSpan(args.UserInput["time"].ToString());
                // A null result means "never" was chosen or no choice was read, so consent is
                // recorded as Rejected.
                if (t == null)
                {
                    using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(HK_NOTIF, true))
                    {
                        regkey.SetValue(ActiveCare.Constants.R_CONSENT_STATE, ActiveCare.Constants.ConsentState.Rejected);
                        EventLog.WriteEntry("Application", "Wrote user rejected response successfuly.", EventLogEntryType.Information);
                    }
                }
                else
                {

                    using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(HK_NOTIF, true))
                    {
                        // The state and the snooze details are written under two separate openings
                        // of the same key.
                        regkey.SetValue(ActiveCare.Constants.R_CONSENT_STATE, ActiveCare.Constants.ConsentState.Snoozed);
                    }
                    using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(HK_NOTIF, true))
                    {
                        // SetValue stores a DateTime or TimeSpan as its string form. DateTime.Now
                        // is written in the current culture's format, and the one-hour choice is
                        // written as "01:00:00".
                        regkey.SetValue(ActiveCare.Constants.R_SNOOZE_TIME, DateTime.Now);
                        regkey.SetValue(ActiveCare.Constants.R_SNOOZE_DURATION, t);
                        EventLog.WriteEntry("Application", "Wrote user snooze response successfuly.", EventLogEntryType.Information);
                    }
                } 
            } 
            catch
            {
                
            } 
            finally
            {
                // Runs whether or not the writes succeeded. Any exception is swallowed by the
                // empty catch, and uninstalling removes this app's toasts.
                Toolkit.ToastNotificationManagerCompat.Uninstall();
            }
        }

        private static void Return(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            // Go Back from the snooze picker shows the prompt again silently, with the default
            // one-second wait.
            ShowBaseNotif(true);
        }

        /// <summary>
        /// Handler for the confirmation toast's Okay button.
        /// </summary>
        private static void Exit(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            Toolkit.ToastNotificationManagerCompat.Uninstall();
        }

        /// <summary>
        /// Opens a fixed link with the shell's default handler, then shows the prompt again.
        /// Because the re-show is in finally, it also runs when starting the process throws, and
        /// that exception then passes on.
        /// </summary>
        private static void Watch(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            string url = @"https://www.youtube.com/watch?v=ScJi7J4LK1k&feature=youtu.be";
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = url;
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            finally
            {
                ShowBaseNotif();
            }
        }

        /// <summary>
        /// Works the same way as Watch, with a different fixed link.
        /// </summary>
        private static void Learn(Toolkit.ToastNotificationActivatedEventArgsCompat args)
        {
            string url = @"https://www.vendor.example/active-care";
            try
            {

                Process p = new Process();
                p.StartInfo.FileName = url;
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            finally
            {
                ShowBaseNotif();
            }
        }

        /// <summary>
        /// Turns a picker item id into a snooze length, ignoring case. For example, "week" gives 7
        /// days. Null, empty, "never" and any other id give null.
        /// </summary>
        private static TimeSpan? GetTimeSpan(string time)
        {
            if (string.IsNullOrEmpty(time))
                return null;

            switch (time.ToLower())
            {
                case "hour":
                    return TimeSpan.FromHours(1);
                case "day":
                    return TimeSpan.FromDays(1);
                case "week":
                    return TimeSpan.FromDays(7);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Used by Run. Returns true only when four conditions all hold.
        /// </summary>
        internal static bool CanShowPopup()
        {
            bool isAllowed = true;

            try
            {
                // The conditions are checked in order and stop at the first false one. A toast
                // already in this app's history blocks the popup, and so do the current window
                // state and focus assist.
                isAllowed =
                    // A notification is not already present in ActionCenter
                    !Toolkit.ToastNotificationManagerCompat.History.GetHistory().Any()
                    // A full screen application is not currently running
                    && Library.Pinvoke.Notifications.CanShowToastInCurrentWindowState()
                    //Not in a focus assist mode
                    && Library.Pinvoke.Notifications.IsFocusAssistDisabled()
                    // Device is eligible
                    && ActiveCare.IsDeviceActiveCareEligible;
            }
            catch (Exception ex)
            {
                // Any exception from the checks is logged, and the popup is suppressed by
                // returning false.
                EventLog.WriteEntry("Application", "IXVEVO Notification failed for ActiveCareConsentToast. Message:\n" + ex.Message + "\n", EventLogEntryType.Error);
                return false;
            }
            return isAllowed;
        }
    }
}
