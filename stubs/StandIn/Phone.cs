// Stand-in for the Android phone itself (no Android API): it installs the app from its
// AndroidManifest.xml, runs the one UI thread, launches the activity, delivers the page's
// navigations, the back button and dialog taps, and plugs USB boards in and out.
// Everything the user would see is printed as one line (see DESIGN.md).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;

namespace StandIn
{
    public static class Phone
    {
        private static readonly BlockingCollection<Action> s_UiQueue = new BlockingCollection<Action>();
        private static Thread s_UiThread;

        public static event Action<string> Shown;

        public static string PackageName { get; private set; }
        public static string VersionName { get; private set; }
        public static long VersionCode { get; private set; }

        /// <summary>Answers the next USB permission requests with no.</summary>
        public static bool DenyPermission { get; set; }

        internal static Activity Foreground { get; private set; }

        internal static bool IsUiThread => Thread.CurrentThread == s_UiThread;

        public static void Show(string line)
        {
            Console.WriteLine(line);
            Shown?.Invoke(line);
        }

        /// <summary>Installs the app described by the manifest, as a fresh process with nothing saved.</summary>
        public static void Install(string manifestPath)
        {
            XElement manifest = XElement.Load(manifestPath);
            XNamespace android = "http://schemas.android.com/apk/res/android";
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(android + "versionName");
            VersionCode = (long)manifest.Attribute(android + "versionCode");
            DenyPermission = false;
            Xamarin.Forms.DependencyService.Reset();
            Context.Reset();
            UsbManager.Reset();
            // A fresh process on Android starts a new main thread. Here the first Install's thread
            // and queue are kept, so any actions still queued from an earlier run execute in the
            // next one.
            if (s_UiThread == null)
            {
                s_UiThread = new Thread(() =>
                {
                    foreach (Action action in s_UiQueue.GetConsumingEnumerable())
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("FATAL EXCEPTION on the UI thread: " + e);
                        }
                    }
                }) { IsBackground = true, Name = "main" };
                s_UiThread.Start();
            }
        }

        public static void Post(Action action)
        {
            s_UiQueue.Add(action);
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void Run(Action action)
        {
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public static T Launch<T>() where T : Activity, new()
        {
            T activity = null;
            Run(() =>
            {
                activity = new T();
                Foreground = activity;
                activity.PerformCreate(null);
                activity.PerformResume();
            });
            return activity;
        }

        /// <summary>Pauses and destroys the running activity.</summary>
        public static void Finish()
        {
            Run(() =>
            {
                Foreground?.PerformPause();
                Foreground?.PerformDestroy();
                Foreground = null;
            });
        }

        public static void Navigate(string url)
        {
            Post(() => Android.Webkit.WebView.Current.Navigate(url));
        }

        public static void Back()
        {
            Post(() => Foreground.OnBackPressed());
        }

        public static void Tap(string buttonText)
        {
            Post(() => Dialog.Showing?.Tap(buttonText));
        }

        public static void Plug(UsbDevice device)
        {
            UsbManager.Attach(device);
            Intent intent = new Intent(UsbManager.ActionUsbDeviceAttached);
            Application.Context.SendBroadcast(intent);
            Post(() => Foreground?.PerformNewIntent(intent));
        }

        public static void Plug(UsbAccessory accessory)
        {
            UsbManager.Attach(accessory);
            Post(() => Foreground?.PerformNewIntent(new Intent(UsbManager.ActionUsbAccessoryAttached)));
        }

        public static void Unplug(UsbDevice device)
        {
            UsbManager.Detach(device);
            Application.Context.SendBroadcast(new Intent(UsbManager.ActionUsbDeviceDetached));
        }

        public static void Unplug(UsbAccessory accessory)
        {
            UsbManager.Detach(accessory);
            Application.Context.SendBroadcast(new Intent(UsbManager.ActionUsbAccessoryDetached));
        }
    }
}
