/*
 * Appends lines to the static debug label on HybridWebViewPage. Label text must only change on the
 * UI thread, so calls from other threads are queued there.
 */
using System;
using Xamarin.Forms;

namespace BrisaTix
{
    public static class DebugOutputOverlay
    {
        public static void WriteLine(string line)
        {
            // MainThreadID is the thread id captured when HybridWebViewPage's static fields were
            // initialized, so this test assumes that happened on the UI thread.
            if (Environment.CurrentManagedThreadId == HybridWebViewPage.MainThreadID)
            {
                HybridWebViewPage.debugoutputlabel.Text += line + Environment.NewLine;
            }
            else
            {
                // Queued work runs later, so lines from worker threads can show up after lines
                // written directly from the UI thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    HybridWebViewPage.debugoutputlabel.Text += line + Environment.NewLine;
                });
            }
        }
    }
}
