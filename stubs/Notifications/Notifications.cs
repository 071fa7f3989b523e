// Stand-in for Microsoft.Toolkit.Uwp.Notifications (its net48 build needs
// Microsoft.Windows.SDK.Contracts, which is not served): Windows' notification centre does not
// exist here, so clearing the app's history only says so on standard output.
using System;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration { Short, Long }

    public static class ToastNotificationManagerCompat
    {
        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();
    }

    public class ToastNotificationHistoryCompat
    {
        /// <summary>
        /// Removes every notification of this app from the notification centre.
        /// </summary>
        public void Clear()
        {
            Console.WriteLine("Notification centre stand-in: history cleared");
        }
    }
}
