// SytaRia's example: plays the host app (a stand-in FragmentActivity, launched on the stand-in
// phone with this folder's AndroidManifest.xml) and calls each of SytaRia's public calls.
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using StandIn;
using SytaRia;
using Xamarin.Forms;

Phone.Install(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
Phone.Launch<ExampleActivity>();
Phone.Run(() =>
{
    Toast.ToastShort("Hello from SytaRia");
    Toast.ToastLong("A longer hello from SytaRia");
    Console.WriteLine($"AppVersion.Version: {AppVersion.Version}, AppVersion.ToString(): {AppVersion.ToString()}");
    SytaRia.Platform.SetStatusBarBackgroundColor(Color.FromRgb(0x33, 0x66, 0x99));

    AndroidPlatform.OnActivityResultEventHandler += (requestCode, resultCode, data) => Console.WriteLine($"OnActivityResult: {requestCode} {resultCode}");
    AndroidPlatform.OnRequestPermissionsResultEventHandler += (requestCode, permissions, grantResults) => Console.WriteLine($"OnRequestPermissionsResult: {requestCode} {permissions[0]} {grantResults[0]}");
    AndroidPlatform.OnActivityResult(1, Result.Ok, null);
    AndroidPlatform.OnRequestPermissionsResult(2, new[] { "android.permission.CAMERA" }, new[] { Android.Content.PM.Permission.Granted });

    // The rating dialog counts launches: the first call only starts the count, a later one shows it
    Console.WriteLine($"AppRatingDialog.Show(): {AppRatingDialog.Show()}");
    Console.WriteLine($"AppRatingDialog.Show(): {AppRatingDialog.Show()}");
});
Phone.Tap("Remind me later");
Phone.Run(AppRatingDialog.GoToStoreListing);
Phone.Finish();

class ExampleActivity : FragmentActivity
{
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        AndroidPlatform.Init(this, savedInstanceState);
    }
}
