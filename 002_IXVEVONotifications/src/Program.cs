using System;
using System.Collections.Generic;
using System.Diagnostics;
using CommandLine;
using static IXVEVO.Notifications.Library.Constants;
using IXVEVO.Notifications.Library.Pinvoke;
using Microsoft.Toolkit.Uwp.Notifications;

namespace IXVEVO.Notifications
{
    public class Program
    {
        /// <summary>
        /// Holds a toast-activated process open until a handler calls ExitNotification.
        /// </summary>
        static readonly System.Threading.Tasks.TaskCompletionSource<bool> toastActionAwaiter = new System.Threading.Tasks.TaskCompletionSource<bool>();

        // Activation handlers for each notification
        private static readonly Dictionary<Service, Action<ToastNotificationActivatedEventArgsCompat>> notifActivatorRouter = new Dictionary<Service, Action<ToastNotificationActivatedEventArgsCompat>>()
        {
            { Service.ActiveCare, ActiveCareConsentToast.OnActivated },
            { Service.TroubleshooterPopup, TroubleshooterPopupToast.OnActivated }
        };

        // Service names of each notification to build proper notif
        private static readonly Dictionary<Service, Action> notifRouter = new Dictionary<Service, Action>()
        {
            { Service.ActiveCare, ActiveCareConsentToast.Run},
            { Service.TroubleshooterPopup, TroubleshooterPopupToast.Run},
        };

        /// <summary>
        /// The handler is subscribed before checking for toast activation, so the activation event
        /// is not missed.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Application", $"IXVEVO Services Scan Notifications failed initalization for {string.Join(" ", args)}). Message:\n{ex.Message}\n{ex.InnerException}\n{ex.Source}", EventLogEntryType.Error);
            }

            // Subscribe OnActivated events to OnToastActivatedCallback function
            ToastNotificationManagerCompat.OnActivated += OnToastActivatedCallback;
            if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated())
            {
                // Blocks until a handler calls ExitNotification. If ExitNotification is never
                // reached, the process stays here.
                toastActionAwaiter.Task.Wait();
            }
            else
            {
                Start(args);
            }
        }

        private static void Initialize()
        {
            // Must run before any toast is shown, so that toasts are attributed to this ID.
            AppUserModelID.SetAppUserModelID("IXVEVO.ServicesScan.Notifications");
        }


        private static void Start(string[] args)
        {
            // A try catch block is needed, otherwise Notification Center toasts will not be
            // initialized after first notification
            try
            {
                Parser.Default.ParseArguments<Options>(args).WithParsed(o =>
                {
                    if (o.Uninstall)
                    {
                        ToastNotificationManagerCompat.Uninstall();
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000 * o.Delay);
                        // A Service value missing from notifRouter throws KeyNotFoundException,
                        // which the catch below logs.
                        notifRouter[o.Notification]();
                    }
                });
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Application", $"IXVEVO Services Scan Notifications failed to show popup for ({string.Join(" ", args)}). Message:\n{ex.Message}\n{ex.InnerException}\n{ex.Source}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Dispatches on the "Notification" argument. Enum.Parse here is case-sensitive, so the
        /// value must match the Service enum name exactly.
        /// </summary>
        private static void OnToastActivatedCallback(ToastNotificationActivatedEventArgsCompat args)
        {
            var mArgs = ToastArguments.Parse(args.Argument);
            bool notifExecuted = false;
            foreach (var arg in mArgs)
            {
                // Fetch the action from the toast argument
                if (arg.Key.ToLower().Trim() == "notification")
                {
                    // Invoke the action on the action router
                    var notifName = (Service)Enum.Parse(typeof(Service), arg.Value);
                    notifActivatorRouter[notifName](args);
                    notifExecuted = true;
                    break;
                }
            }
            // No "notification" argument was found, so nothing else would call ExitNotification.
            // Exiting here keeps Main from waiting forever.
            if (!notifExecuted)
            {
                // Toast notification was emitted or dismissed not by the user
                // Uninstall to be able to show new notifications properly
                ToastNotificationManagerCompat.Uninstall();
                ExitNotification();
            }
        }

        // Called by notifications to close application at the right time
        internal static void ExitNotification()
        {
            toastActionAwaiter.SetResult(true);
        }
    }

}
