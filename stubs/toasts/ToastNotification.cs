// Stand-in for the WinRT notification types the code names: Windows.UI.Notifications.ToastNotification
// (with NotificationMirroring and ToastNotificationPriority) and Windows.Foundation.Collections.ValueSet.
// A toast here is its XML content plus the properties the code sets; ToastNotificationManagerCompat
// keeps it in the notification-centre folder.
using System.Collections.Generic;

namespace Windows.UI.Notifications
{
    public enum NotificationMirroring
    {
        Allowed,
        Disabled
    }

    public enum ToastNotificationPriority
    {
        Default,
        High
    }

    public sealed class ToastNotification
    {
        internal ToastNotification(string xml)
        {
            Xml = xml;
        }

        /// <summary>The toast's XML as the toolkit's builder wrote it.</summary>
        internal string Xml { get; }

        public string Tag { get; set; } = string.Empty;

        public string Group { get; set; } = string.Empty;

        public bool ExpiresOnReboot { get; set; }

        public bool SuppressPopup { get; set; }

        public NotificationMirroring NotificationMirroring { get; set; }

        public ToastNotificationPriority Priority { get; set; }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>The user input of an activated toast: input id to the value chosen or typed.</summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
