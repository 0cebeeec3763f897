// Stand-in for the Windows toast toolkit (Microsoft.Toolkit.Uwp.Notifications), whose toasts need
// Windows' own notification service: Show() writes the toast to standard output, and Activate
// stands in for the user's click on a toast button.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration
    {
        Short,
        Long
    }

    public class ToastButton
    {
        internal string Content = "";
        internal string Argument = "";

        public ToastButton SetContent(string content)
        {
            Content = content;
            return this;
        }

        public ToastButton AddArgument(string argument)
        {
            Argument = argument;
            return this;
        }
    }

    public class ToastContentBuilder
    {
        private ToastDuration _duration;
        private readonly List<string> _texts = new List<string>();
        private readonly List<ToastButton> _buttons = new List<ToastButton>();

        public ToastContentBuilder SetToastDuration(ToastDuration duration)
        {
            _duration = duration;
            return this;
        }

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            _buttons.Add(button);
            return this;
        }

        /// <summary>
        /// Each button's argument is written URL-encoded, the form in which activation hands it
        /// back.
        /// </summary>
        public void Show()
        {
            Console.WriteLine("[toast] duration: " + _duration);
            foreach (var text in _texts)
            {
                Console.WriteLine("[toast] text: " + text);
            }
            foreach (var button in _buttons)
            {
                Console.WriteLine("[toast] button: " + button.Content + " argument: " + Uri.EscapeDataString(button.Argument));
            }
        }
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;

        /// <summary>
        /// Raises OnActivated with the argument as a click on a toast button would.
        /// </summary>
        public static void Activate(string argument)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
        }
    }
}
