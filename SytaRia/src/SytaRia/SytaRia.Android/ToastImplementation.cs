using Android.App;
using Android.OS;
using SytaRia.Abstractions;

namespace SytaRia
{
    /// <summary>
    /// Implementation for Toast fo Cross Platform IToast implementations
    /// </summary>
    internal class ToastImplementation : IToast
    {
        /// <summary>
        /// Uses the application context, so it works without AndroidPlatform.Init.
        /// </summary>
        public void ToastLong(string text) => Android.Widget.Toast.MakeText(Application.Context, text, Android.Widget.ToastLength.Long).Show();
        public void ToastShort(string text) => Android.Widget.Toast.MakeText(Application.Context, text, Android.Widget.ToastLength.Short).Show();
    }
}
