// Stand-in for Mono.Android's Android.Content and Android.Content.PM: the context (package name
// and version from the installed AndroidManifest.xml, shared preferences kept by Commit(),
// broadcasts delivered on the UI thread, started activities printed as "INTENT: action data").
// Only the members that BrisaTix and SytaRia call.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Hardware.Usb;

namespace Android.Content
{
    public abstract class Context
    {
        public const string UsbService = "usb";

        /// <summary>
        /// Preferences live only in this static dictionary, so they are lost when the process ends,
        /// unlike Android, which keeps each named set in a file in the app's data directory.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> s_Preferences = new Dictionary<string, Dictionary<string, object>>();
        private static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> s_Receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        internal static void Reset()
        {
            lock (s_Preferences)
            {
                s_Preferences.Clear();
            }
            lock (s_Receivers)
            {
                s_Receivers.Clear();
            }
        }

        public string PackageName => StandIn.Phone.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        /// <summary>
        /// Any name other than UsbService gives null in this stub, while Android returns the
        /// matching system service for its other known names.
        /// </summary>
        public object GetSystemService(string name) => name == UsbService ? UsbManager.Instance : null;

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (s_Preferences)
            {
                if (!s_Preferences.TryGetValue(name, out Dictionary<string, object> values))
                {
                    s_Preferences[name] = values = new Dictionary<string, object>();
                }
                return new SharedPreferences(values);
            }
        }

        public void StartActivity(Intent intent)
        {
            // The intent is only printed as its action and data (extras are not shown), where
            // Android resolves it and starts a matching activity.
            StandIn.Phone.Show($"INTENT: {intent.Action} {intent.Data}");
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (s_Receivers)
            {
                s_Receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
            // Always null here, while Android returns the current sticky broadcast that matches
            // the filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (s_Receivers)
            {
                // Removing a receiver that was never registered does nothing here, unlike Android,
                // which throws IllegalArgumentException.
                s_Receivers.RemoveAll(registration => registration.Key == receiver);
            }
        }

        public void SendBroadcast(Intent intent)
        {
            StandIn.Phone.Post(() =>
            {
                List<BroadcastReceiver> receivers;
                lock (s_Receivers)
                {
                    receivers = s_Receivers.Where(registration => registration.Value.Actions.Contains(intent.Action)).Select(registration => registration.Key).ToList();
                }
                foreach (BroadcastReceiver receiver in receivers)
                {
                    receiver.OnReceive(this, intent);
                }
            });
        }

        private class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
        {
            private readonly Dictionary<string, object> m_Saved;
            private readonly Dictionary<string, object> m_Pending = new Dictionary<string, object>();

            public SharedPreferences(Dictionary<string, object> saved)
            {
                m_Saved = saved;
            }

            private T Get<T>(string key, T defaultValue)
            {
                lock (m_Saved)
                {
                    return m_Saved.TryGetValue(key, out object value) ? (T)value : defaultValue;
                }
            }

            private ISharedPreferencesEditor Put(string key, object value)
            {
                m_Pending[key] = value;
                return this;
            }

            public ISharedPreferencesEditor Edit() => new SharedPreferences(m_Saved);
            public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
            public int GetInt(string key, int defValue) => Get(key, defValue);
            public long GetLong(string key, long defValue) => Get(key, defValue);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

            public bool Commit()
            {
                lock (m_Saved)
                {
                    foreach (KeyValuePair<string, object> change in m_Pending)
                    {
                        m_Saved[change.Key] = change.Value;
                    }
                }
                return true;
            }
        }
    }

    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        bool Commit();
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        private readonly Dictionary<string, bool> m_Extras = new Dictionary<string, bool>();

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri) : this(action)
        {
            Data = uri;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }

        public Intent PutExtra(string name, bool value)
        {
            m_Extras[name] = value;
            return this;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) => m_Extras.TryGetValue(name, out bool value) ? value : defaultValue;
    }

    public class IntentFilter
    {
        internal List<string> Actions { get; } = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public class PackageManager
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // packageName and flags are ignored, and the installed app's version comes back every
            // time, whereas Android throws NameNotFoundException for a package that is not
            // installed.
            return new PackageInfo { VersionName = StandIn.Phone.VersionName, LongVersionCode = StandIn.Phone.VersionCode };
        }
    }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum LaunchMode
    {
        SingleTask = 2,
    }

    public enum Permission
    {
        Granted = 0,
        Denied = -1,
    }
}

namespace Android.Content.Res
{
    // MainActivity imports this namespace; a namespace needs one type to exist in an assembly.
    public class Configuration
    {
    }
}
