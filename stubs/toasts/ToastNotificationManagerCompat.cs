// Stand-in for the toolkit's desktop compat layer (Microsoft.Toolkit.Uwp.Notifications on Win32:
// ToastNotificationManagerCompat, its History, ToastNotificationActivatedEventArgsCompat, the
// CustomizeToast delegate and ToastContentBuilder.Show), which only the Windows builds of the
// package carry. The notification centre is a folder: NOTIFICATION_CENTRE, by default
// <LocalApplicationData>/NotificationCentre. A shown toast is the file <app>/<group>/<tag>.xml in it,
// <app> being the program's file name, so a toast with the same tag and group replaces the last.
// A click on a button is the program started as "<exe> -ToastActivated <button arguments> [input=value ...]".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public delegate void CustomizeToast(ToastNotification toast);

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }

        public ValueSet UserInput { get; internal set; }
    }

    public static class ToastNotificationManagerCompat
    {
        private const string TOAST_ACTIVATED_LAUNCH_ARG = "-ToastActivated";

        private static OnActivated _onActivated;
        private static bool _activationDelivered;

        /// <summary>This program's folder in the notification centre.</summary>
        internal static string AppFolder
        {
            get
            {
                string centre = Environment.GetEnvironmentVariable("NOTIFICATION_CENTRE");
                if (string.IsNullOrEmpty(centre))
                {
                    centre = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotificationCentre");
                }
                return Path.Combine(centre, Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
            }
        }

        /// <summary>
        /// As on Windows, subscribing is what lets the activation reach the program: when the
        /// process was started by a click, its arguments and input values are handed to the
        /// handler on another thread.
        /// </summary>
        public static event OnActivated OnActivated
        {
            add
            {
                _onActivated += value;
                if (!_activationDelivered && WasCurrentProcessToastActivated())
                {
                    _activationDelivered = true;
                    var args = Environment.GetCommandLineArgs().SkipWhile(a => a != TOAST_ACTIVATED_LAUNCH_ARG).Skip(1).ToArray();
                    var e = new ToastNotificationActivatedEventArgsCompat
                    {
                        Argument = args.FirstOrDefault() ?? string.Empty,
                        UserInput = new ValueSet()
                    };
                    foreach (string input in args.Skip(1))
                    {
                        int eq = input.IndexOf('=');
                        if (eq > 0)
                        {
                            e.UserInput[input.Substring(0, eq)] = input.Substring(eq + 1);
                        }
                    }
                    // A thread of its own: an exception the handler lets out ends the process
                    // instead of leaving it waiting for an exit that never comes.
                    new Thread(() => _onActivated?.Invoke(e)).Start();
                }
            }
            remove
            {
                _onActivated -= value;
            }
        }

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

        public static bool WasCurrentProcessToastActivated()
        {
            return Environment.GetCommandLineArgs().Contains(TOAST_ACTIVATED_LAUNCH_ARG);
        }

        /// <summary>Clears this program's toasts from the notification centre.</summary>
        public static void Uninstall()
        {
            if (Directory.Exists(AppFolder))
            {
                Directory.Delete(AppFolder, true);
            }
        }

        internal static void Show(ToastNotification toast)
        {
            string folder = Path.Combine(AppFolder, toast.Group ?? string.Empty);
            Directory.CreateDirectory(folder);
            // An empty tag replaces nothing.
            string tag = string.IsNullOrEmpty(toast.Tag) ? Guid.NewGuid().ToString() : toast.Tag;
            File.WriteAllText(Path.Combine(folder, tag + ".xml"), toast.Xml);
        }
    }

    public sealed class ToastNotificationHistoryCompat
    {
        internal ToastNotificationHistoryCompat()
        {
        }

        /// <summary>The toasts of this program that the notification centre holds.</summary>
        public IReadOnlyList<ToastNotification> GetHistory()
        {
            string app = ToastNotificationManagerCompat.AppFolder;
            if (!Directory.Exists(app))
            {
                return new List<ToastNotification>();
            }
            return Directory.GetFiles(app, "*.xml", SearchOption.AllDirectories).Select(file => new ToastNotification(File.ReadAllText(file))
            {
                Tag = Path.GetFileNameWithoutExtension(file),
                Group = Path.GetDirectoryName(file) == app ? string.Empty : Path.GetFileName(Path.GetDirectoryName(file))
            }).ToList();
        }
    }
}

/// <summary>
/// ToastContentBuilder.Show of the Windows builds. An extension in the global namespace, as the
/// code calls it through a namespace alias without importing the namespace.
/// </summary>
public static class ToastContentBuilderCompat
{
    public static void Show(this ToastContentBuilder builder, CustomizeToast customize)
    {
        var toast = new ToastNotification(builder.GetToastContent().GetContent());
        customize?.Invoke(toast);
        ToastNotificationManagerCompat.Show(toast);
    }
}
