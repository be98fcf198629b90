// Stand-in for the ToastNotifications library (not served by the registry here): only the members
// that StartlePPI calls. A notification is a small borderless window in the screen's corner.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        public Action<NotificationBase> CloseClickAction { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// FreezeOnMouseEnter, UnfreezeOnMouseLeave and Tag are never read by this stub's Notifier,
        /// so the pointer has no effect on a notification window.
        /// </summary>
        public bool FreezeOnMouseEnter { get; set; }
        public bool UnfreezeOnMouseLeave { get; set; }
        public bool ShowCloseButton { get; set; }
    }

    public class NotificationBase
    {
        public NotificationBase(string message, MessageOptions options, string kind)
        {
            Message = message;
            Kind = kind;
            DisplayPart = new NotificationDisplayPart { Notification = this };
            Options = options ?? new MessageOptions();
        }

        public string Message { get; }
        public string Kind { get; }
        public MessageOptions Options { get; }
        public NotificationDisplayPart DisplayPart { get; }
    }

    public class NotificationDisplayPart
    {
        public NotificationBase Notification { get; set; }
    }
}

namespace ToastNotifications
{
    using ToastNotifications.Core;

    public class Notifier
    {
        public void Notify(NotificationBase notification)
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            var window = new Window
            {
                Title = notification.Kind, Width = 320, SizeToContent = SizeToContent.Height, Topmost = true,
                WindowStyle = WindowStyle.ToolWindow, ShowActivated = false, Content = panel,
                Left = SystemParameters.WorkArea.Right - 330, Top = SystemParameters.WorkArea.Top + 10
            };
            if (notification.Options.ShowCloseButton)
            {
                // Without ShowCloseButton the window has no button, and it stays open until the
                // user closes it from its title bar.
                var close = new Button { Content = "x", Width = 20 };
                close.Click += (s, e) => { notification.Options.CloseClickAction?.Invoke(notification); window.Close(); };
                DockPanel.SetDock(close, Dock.Right);
                panel.Children.Add(close);
            }
            panel.Children.Add(new TextBlock { Text = notification.Message, TextWrapping = TextWrapping.Wrap });
            window.Show();
        }
    }
}

namespace ToastNotifications.Messages
{
    using ToastNotifications.Core;

    public static class NotifierExtensions
    {
        public static void ShowError(this Notifier notifier, string message, MessageOptions options) => notifier.Notify(new NotificationBase(message, options, "Error"));

        public static void ShowWarning(this Notifier notifier, string message, MessageOptions options) => notifier.Notify(new NotificationBase(message, options, "Warning"));

        public static void ShowSuccess(this Notifier notifier, string message, MessageOptions options) => notifier.Notify(new NotificationBase(message, options, "Success"));
    }
}
