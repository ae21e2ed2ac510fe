using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace SytaRia
{
    ///
    /// Provides access to the current activity and bundle variables for usage in our library
    ///
    public static class AndroidPlatform
    {
        /// <summary>
        /// Null until Init is called, so call Init before any code that reads these.
        /// </summary>
        public static Activity CurrentActivity { get; private set; }
        public static Bundle CurrentBundle { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
            CurrentBundle = bundle;
        }

        public delegate void ActivityResultEventHandler(int requestCode, Result resultCode, Intent data);
        public static event ActivityResultEventHandler OnActivityResultEventHandler;

        ///
        /// Call this function from the OnActivityResult handler of your MainActivity
        ///
        public static void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // With no subscribers this does nothing. Subscribers stay attached for the life of the
            // process unless they unsubscribe.
            OnActivityResultEventHandler?.Invoke(requestCode, resultCode, data);
        }

        public delegate void RequestPermissionsResultEventHandler(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults);
        public static event RequestPermissionsResultEventHandler OnRequestPermissionsResultEventHandler;

        ///
        /// Call this function from the OnRequestPermissionsResult handler of your MainActivity
        ///
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards the activity's callback unchanged to every subscriber, or does nothing if
            // there are none.
            OnRequestPermissionsResultEventHandler?.Invoke(requestCode, permissions, grantResults);
        }
    }
}
