// Stands in for Windows' toast notifications: a shown toast is printed as its XML, then dismissed, as nobody is
// there to click it.
using System;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
    }

    public class ToastNotifier
    {
        public void Show(ToastNotification notification)
        {
            Console.WriteLine(notification.Content.OuterXml);
            notification.Dismiss();
        }
    }

    public class ToastNotification
    {
        internal readonly XmlDocument Content;

        public ToastNotification(XmlDocument content) => Content = content;

        public event Action<ToastNotification, ToastDismissedEventArgs> Dismissed;
        /// <summary>
        /// Failed and Activated are never raised here, unlike on Windows.
        /// </summary>
        public event Action<ToastNotification, ToastFailedEventArgs> Failed;
        public event Action<ToastNotification, object> Activated;

        internal void Dismiss() => Dismissed?.Invoke(this, new ToastDismissedEventArgs());
    }

    public class ToastDismissedEventArgs { }

    public class ToastFailedEventArgs { }
}

namespace Windows.UI.Notifications.Management
{
    class UserNotificationListener { }
}
