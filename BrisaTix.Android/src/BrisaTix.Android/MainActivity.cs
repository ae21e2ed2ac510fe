/*
 * Hosts a Xamarin.Forms App in the Android launcher activity and passes USB events to
 * UsbReceiverAndroid. OnCreate publishes the activity through a static field, initialises
 * AndroidPlatform and Forms, then loads the App. Later USB intents reach the running instance
 * through OnNewIntent. Receiver registration follows the resume/pause cycle, with a further
 * Unregister in OnDestroy.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SytaRia;
using SolraFen.USB.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Resource;

namespace BrisaTix.Droid
{
    /// <summary>
    /// With SingleTask launch mode, a USB intent that arrives while the app is running goes to
    /// OnNewIntent on this instance instead of creating a second activity. Orientation and
    /// screen-size changes do not recreate the activity.
    /// </summary>
    [Activity(Label = "BrisaTix", Icon = "@drawable/icon", Theme = "@style/ElderixTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation , LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] {
    "android.hardware.usb.action.USB_ACCESSORY_ATTACHED",
    "android.hardware.usb.action.USB_ACCESSORY_DETACHED",
    "android.hardware.usb.action.USB_DEVICE_ATTACHED",
    "android.hardware.usb.action.USB_DEVICE_DETACHED",
    "com.drarevan.axxessapplication.action.USB_PERMISSION"})]
    [MetaData("android.hardware.usb.action.USB_ACCESSORY_ATTACHED", Resource = "@xml/accessory_filter")]
    [MetaData("android.hardware.usb.action.USB_DEVICE_ATTACHED", Resource = "@xml/device_filter")]
    [MetaData("android.hardware.usb.action.USB_ACCESSORY_DETACHED", Resource = "@xml/accessory_filter")]
    [MetaData("android.hardware.usb.action.USB_DEVICE_DETACHED", Resource = "@xml/device_filter")]

    public class MainActivity : FormsAppCompatActivity
    {
        // Static handle to the most recently created activity. It is set in OnCreate and never
        // cleared here.
        public static Activity CurrentInstance;
        protected override void OnCreate(Bundle bundle)
        {
            // Set before base.OnCreate and before the platform initialisers run.
            CurrentInstance = this;
            base.OnCreate(bundle);
            AndroidPlatform.Init(this, bundle);
            Forms.Init(this, bundle);

            var app = new App();
            LoadApplication(app);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Only accessory attachment is forwarded. Device attach or detach and accessory detach
            // intents delivered here are ignored.
            if (intent.Action == UsbManager.ActionUsbAccessoryAttached)
            {
                UsbReceiverAndroid.HandleOnReceive(this, intent);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            UsbReceiverAndroid.Register();
        }

        protected override void OnPause()
        {
            base.OnPause();
            UsbReceiverAndroid.Unregister();

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            UsbReceiverAndroid.Unregister();
        }
    }
}
