/*
 * Sets the status bar color of the activity given to AndroidPlatform.Init, on API 21 and later
 * only; setting the foreground color does nothing.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using SytaRia.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace SytaRia
{
    internal class PlatformImplementation : IPlatform
    {
        public void SetStatusBarBackgroundColor(Color color)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {

                var window = AndroidPlatform.CurrentActivity.Window;
                // The window must draw system bar backgrounds itself for the color to take effect.
                window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                window.SetStatusBarColor(color.ToAndroid());
            }
        }

        public void SetStatusBarForgroundColor(Color color)
        {
        }
    }
}
