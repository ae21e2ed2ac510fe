using Android.App;
using Android.Views;
using SolraFen.Droid;

// Expose native code to PCL library using exports so everything can be managed from single code base
[assembly: Xamarin.Forms.Dependency(typeof(GenericAndroidPlatformExports))]
namespace SolraFen.Droid
{
	public class GenericAndroidPlatformExports : IPlatformExports
	{
		public bool ShowAppRatingDialog()
		{
			return AndroidAppRatingDialog.Show();
		}

		public void ScreenTimeout(bool enabled)
		{
			var activity = global::BrisaTix.Droid.MainActivity.CurrentInstance;
			// Without a current activity the request is silently dropped.
			if (activity != null)
			{
				// Window flags may only be changed from the UI thread, so the change is posted
				// there.
				activity.RunOnUiThread(() =>
				{
					if (enabled)
					{
						activity.Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
					}
					else
					{
						activity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
					}
				});
			}
		}
	}
}
