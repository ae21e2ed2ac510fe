/*
 * Exercises app services from inside a running AppRun: whether the rating dialog is offered over
 * repeated calls, the keep-screen-on window flag, PersistentHashSet storage in
 * Application.Current.Properties, and SytaRia's toast, status bar, activity-result, permission and
 * store calls. Each test opens its own AppRun in a using block and checks either returned values
 * or the DIALOG, INTENT, WINDOW and TOAST lines the app records.
 */
using System.Linq;
using System.Text;
using Android.App;
using SolraFen;
using SolraFen.Common;
using SolraFen.Droid;
using StandIn;
using SytaRia;
using Xamarin.Forms;
using Xunit;

namespace BrisaTix.Tests
{
    /// <summary>The rating dialog, keep-screen-on, PersistentHashSet and SytaRia, from the running app.</summary>
    public class SurfaceTests
    {
        /// <summary>
        /// The remind-later test counts lines equal to this whole string, so any change to the
        /// dialog's title, message or button text must be made here too.
        /// </summary>
        private const string RatingDialog = "DIALOG: BrisaTix | If you enjoy using BrisaTix, please take a moment to rate it. Thanks for your support! | Rate BrisaTix | Remind me later | No, thanks";

        private static bool ShowAppRatingDialog()
        {
            // Phone.Run takes a lambda that cannot return a value, so the lambda stores the result
            // in this local, which is read once Phone.Run returns.
            bool shown = false;
            Phone.Run(() => shown = NativePlatformExports.ShowAppRatingDialog());
            return shown;
        }

        [Fact]
        public void RatingDialogShowsFromTheSecondLaunch_RateOpensTheStoreAndNeverAsksAgain()
        {
            using (var app = new AppRun())
            {
                // The first call of a fresh run returns false and shows nothing; the dialog is
                // offered from the second call on.
                Assert.False(ShowAppRatingDialog());
                Assert.True(ShowAppRatingDialog());
                app.WaitFor(RatingDialog);
                Phone.Tap("Rate BrisaTix");
                app.WaitFor("INTENT: android.intent.action.VIEW market://details?id=com.drarevan.axxessapplication");
                Assert.False(ShowAppRatingDialog());
            }
        }

        [Fact]
        public void RatingDialogRemindsLaterButNeverAgainAfterNoThanks()
        {
            using (var app = new AppRun())
            {
                ShowAppRatingDialog();
                Assert.True(ShowAppRatingDialog());
                // Remind me later keeps the dialog eligible, so the very next call shows it again;
                // No, thanks then stops it for every later call.
                Phone.Tap("Remind me later");
                Assert.True(ShowAppRatingDialog());
                Phone.Tap("No, thanks");
                Assert.False(ShowAppRatingDialog());
                Assert.False(ShowAppRatingDialog());
                // Only the two calls that returned true produce a DIALOG line, and neither choice
                // opens the store.
                Assert.Equal(2, app.Lines.Count(line => line == RatingDialog));
                Assert.DoesNotContain(app.Lines, line => line.StartsWith("INTENT"));
            }
        }

        [Fact]
        public void ScreenTimeoutSetsAndClearsKeepScreenOn()
        {
            using (var app = new AppRun())
            {
                // The cast throws if DependencyService holds another IPlatformExports
                // implementation.
                var exports = (GenericAndroidPlatformExports)DependencyService.Get<IPlatformExports>();
                exports.ScreenTimeout(true);
                app.WaitFor("WINDOW: set flags KeepScreenOn (mask KeepScreenOn)");
                exports.ScreenTimeout(false);
                app.WaitFor("WINDOW: clear flags KeepScreenOn");
            }
        }

        [Fact]
        public void PersistentHashSetIsReadBackByANewSetWithTheSameKey()
        {
            using (new AppRun())
            {
                // The collection initializer calls Add three times; a second set over the same key
                // sees only what is left after Remove, so each change is stored as it is made.
                var set = new PersistentHashSet<string>("devices") { "ADP1", "ADP2", "ADP3" };
                set.Remove("ADP2");
                // A hash set has no defined order, so the contents are sorted before comparing.
                Assert.Equal(new[] { "ADP1", "ADP3" }, new PersistentHashSet<string>("devices").OrderBy(id => id));
                set.Clear();
                Assert.Empty(new PersistentHashSet<string>("devices"));
            }
        }

        [Fact]
        public void PersistentHashSetOverBytesThatAreNotItsJsonIsEmpty()
        {
            using (new AppRun())
            {
                // Raw bytes are written under the keys without going through a set: one is not
                // valid JSON and the other is the JSON literal null, and both must load as an
                // empty set.
                Xamarin.Forms.Application.Current.Properties["garbage"] = Encoding.UTF8.GetBytes("{not json");
                Xamarin.Forms.Application.Current.Properties["null"] = Encoding.UTF8.GetBytes("null");
                Assert.Empty(new PersistentHashSet<string>("garbage"));
                Assert.Empty(new PersistentHashSet<string>("null"));
            }
        }

        [Fact]
        public void SytaRiaCallsReachTheAndroidPlatform()
        {
            using (var app = new AppRun())
            {
                int activityResult = 0;
                Android.Content.PM.Permission permission = Android.Content.PM.Permission.Denied;
                // The handlers record only the request code of the activity result and the first
                // grant result.
                AndroidPlatform.ActivityResultEventHandler onActivityResult = (requestCode, resultCode, data) => activityResult = requestCode;
                AndroidPlatform.RequestPermissionsResultEventHandler onPermissions = (requestCode, permissions, grantResults) => permission = grantResults[0];
                AndroidPlatform.OnActivityResultEventHandler += onActivityResult;
                AndroidPlatform.OnRequestPermissionsResultEventHandler += onPermissions;
                Phone.Run(() =>
                {
                    Toast.ToastShort("short");
                    Toast.ToastLong("long");
                    SytaRia.Platform.SetStatusBarBackgroundColor(Color.FromRgb(0x33, 0x66, 0x99));
                    AndroidPlatform.OnActivityResult(7, Result.Ok, null);
                    AndroidPlatform.OnRequestPermissionsResult(8, new[] { "android.permission.CAMERA" }, new[] { Android.Content.PM.Permission.Granted });
                    AppRatingDialog.Show();
                    AppRatingDialog.Show();
                    AppRatingDialog.GoToStoreListing();
                });
                // The events are subscribed on the type itself, so they are removed again to keep
                // later tests from running these closures.
                AndroidPlatform.OnActivityResultEventHandler -= onActivityResult;
                AndroidPlatform.OnRequestPermissionsResultEventHandler -= onPermissions;

                // The first recorded line is skipped and the next five must come in exactly this
                // order; FromRgb(0x33, 0x66, 0x99) is reported with full alpha as #FF336699.
                Assert.Equal(new[] { "TOAST: short", "TOAST: long", "WINDOW: add flags DrawsSystemBarBackgrounds", "WINDOW: clear flags TranslucentStatus", "WINDOW: status bar color #FF336699" }, app.Lines.Skip(1).Take(5));
                Assert.Equal("v1.0.1", AppVersion.ToString());
                Assert.Equal(7, activityResult);
                Assert.Equal(Android.Content.PM.Permission.Granted, permission);
                app.WaitFor("DIALOG: Example App");
                app.WaitFor("INTENT: android.intent.action.VIEW market://details?id=com.drarevan.axxessapplication");
            }
        }
    }
}
