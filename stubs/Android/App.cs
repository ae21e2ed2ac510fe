// Stand-in for Mono.Android's Android.App: the activity with its lifecycle, the application
// context, dialogs (printed as "DIALOG: title | message | buttons", answered by the host's tap)
// and pending intents. Only the members that BrisaTix and SytaRia call.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnBackPressed()
        {
        }

        public void RunOnUiThread(Action action)
        {
            if (StandIn.Phone.IsUiThread)
            {
                action();
            }
            else
            {
                StandIn.Phone.Post(action);
            }
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformDestroy() => OnDestroy();
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Dialog
    {
        internal static Dialog Showing;

        /// <summary>
        /// Show only prints the dialog and records it in Showing for the host's tap; nothing is
        /// drawn.
        /// </summary>
        public void Show()
        {
            Showing = this;
            StandIn.Phone.Show("DIALOG: " + Describe());
        }

        public void Dismiss()
        {
            if (Showing == this)
            {
                Showing = null;
            }
        }

        internal virtual string Describe() => "";

        internal virtual void Tap(string buttonText)
        {
        }
    }

    public class AlertDialog : Dialog
    {
        private string m_Title;
        private string m_Message;
        private readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> m_Buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();

        internal override string Describe() => string.Join(" | ", new[] { m_Title, m_Message }.Concat(m_Buttons.Select(button => button.Text)));

        /// <summary>
        /// The dialog is dismissed before the handler runs, as Android dismisses an AlertDialog
        /// when one of its buttons is pressed. A text that matches no button throws.
        /// </summary>
        internal override void Tap(string buttonText)
        {
            var button = m_Buttons.First(b => b.Text == buttonText);
            Dismiss();
            button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
        }

        public class Builder
        {
            private readonly AlertDialog m_Dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                m_Dialog.m_Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                m_Dialog.m_Message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(text, -1, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(text, -2, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(text, -3, handler);

            private Builder AddButton(string text, int which, EventHandler<DialogClickEventArgs> handler)
            {
                m_Dialog.m_Buttons.Add((text, which, handler));
                return this;
            }

            public AlertDialog Create() => m_Dialog;
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        /// <summary>
        /// The which value is dropped here, and these args have no Which, unlike Android's
        /// DialogClickEventArgs.
        /// </summary>
        public DialogClickEventArgs(int which)
        {
        }
    }

    public sealed class PendingIntent
    {
        internal Intent Intent { get; private set; }
        internal PendingIntentFlags Flags { get; private set; }

        /// <summary>
        /// The context and requestCode are ignored, and every call makes a new PendingIntent.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent { Intent = intent, Flags = flags };
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000,
        Immutable = 0x4000000,
    }

    public enum Result
    {
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
        }

        public string Resource { get; set; }
    }
}
