/*
 * Shows a notification with the given lines in the form the detected Windows version supports, and
 * calls the supplied handler when the user activates it.
 */
using System;
using System.Windows;

namespace SetupTool.Helpers
{
    public static class NotificationsHelper
    {
        public static void Display(string[] lines, EventHandler onActivated)
        {
            // Win7 gets a balloon and Win8, Win81 and Win10 get a toast. Any other WinVersion
            // value shows nothing and never attaches the handler.
            switch (WinAPIHelper.GetWinVersion())
            {
                case WinVersion.Win7:
                    var notification= new Notifications.SetupToolBalloonNotification(lines);
                    notification.OnActivated += onActivated;
                    notification.ShowNotification();
                    break;
                case WinVersion.Win8:
                case WinVersion.Win81:
                case WinVersion.Win10:
                    var toastNotification = new Notifications.SetupToolToastNotification(lines);
                    toastNotification.OnActivated += onActivated;
                    toastNotification.ShowNotification();
                    break;
            }
        }
    }
}
