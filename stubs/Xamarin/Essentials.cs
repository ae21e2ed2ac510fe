// Stand-in for Xamarin.Essentials: the dialer, e-mail and browser each open their target the
// Android way, an intent started on the app context (printed as "INTENT: action data").
// Only the members that BrisaTix calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Xamarin.Essentials
{
    public static class PhoneDialer
    {
        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
            {
                throw new ArgumentNullException(nameof(number));
            }
            Application.Context.StartActivity(new Intent("android.intent.action.DIAL", Android.Net.Uri.Parse("tel:" + number)));
        }
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            string mailto = "mailto:" + string.Join(",", message.To) + "?subject=" + Uri.EscapeDataString(message.Subject);
            Application.Context.StartActivity(new Intent("android.intent.action.SENDTO", Android.Net.Uri.Parse(mailto)));
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public List<string> To { get; set; }
    }

    public static class Browser
    {
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.AbsoluteUri)));
            return Task.FromResult(true);
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
    }

    public class FeatureNotSupportedException : Exception
    {
    }
}
