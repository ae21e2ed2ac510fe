/*
 * Decides on each call whether to ask the user to rate the app, and if so shows the request as a
 * dialog fragment over the current activity. Show reads a launch counter, the last prompt time and
 * a disabled flag from private shared preferences, updates them, and shows the dialog only when
 * both thresholds are passed. The rate and decline buttons set the disabled flag so later calls
 * never prompt, while remind-later keeps the state Show has just reset.
 */
using Android.App;
using Android.Content;
using Android.OS;
using SytaRia.Abstractions;
using Android.Net;
using AndroidX.Fragment.App;

namespace SytaRia
{
    /// <summary>
    /// Implementation AppRatingDialomg fo Cross Platform IAppRatingDialog implementations
    /// </summary>
    public class AppRatingDialogImplementation : IAppRatingDialog
    {
        public bool Show()
        {
            // The cast requires the activity passed to AndroidPlatform.Init to be a
            // FragmentActivity, because the dialog needs its support fragment manager.
            var activity = (FragmentActivity)AndroidPlatform.CurrentActivity;
            return RateItDialogFragment.Show(activity, activity.SupportFragmentManager);
        }

        public void GoToStoreListing()
        {
            var activity = AndroidPlatform.CurrentActivity;
            activity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("market://details?id=" + activity.PackageName)));
        }


        public class RateItDialogFragment : AndroidX.Fragment.App.DialogFragment
        {
            static int LAUNCHES_UNTIL_PROMPT = 0;                                                   /// Number of times that app should be launched before ratings popup show up
            static int DAYS_UNTIL_PROMPT = 0;                                                       /// Days untill popup with be shown
            /// <summary>
            /// Static initializers run in declaration order, so DAYS_UNTIL_PROMPT must stay above
            /// this line; 3 days would give 259,200,000 ms.
            /// </summary>
            static long MILLIS_UNTIL_PROMPT = DAYS_UNTIL_PROMPT * 24L * 60 * 60 * 1000;

            static string PREF_NAME = "APP_RATER";
            static string LAST_PROMPT = "LAST_PROMPT";
            static string LAUNCHES = "LAUNCHES";
            static string DISABLED = "DISABLED";

            static string APP_TITLE = "Example App";

            public static bool Show(Context context, AndroidX.Fragment.App.FragmentManager fragmentManager)
            {
                var isShown = false;
                var pref = GetSharedPreferences(context);
                var editor = pref.Edit();

                var now = System.DateTime.UtcNow.Ticks;
                var launch_count = pref.GetInt(LAUNCHES, 0) + 1;
                var lastPromptTime = pref.GetLong(LAST_PROMPT, 0);

                // Zero means no prompt time is stored yet, so the first call records now as the
                // start of the waiting period; with the zero thresholds here that call does not
                // show the dialog, because now is not greater than itself.
                if (lastPromptTime == 0)
                {
                    lastPromptTime = now;
                    editor.PutLong(LAST_PROMPT, lastPromptTime);
                }

                // Once disabled, the launch count is no longer stored, so it stays frozen.
                if (!pref.GetBoolean(DISABLED, false))
                {
                    // Times are stored in ticks, so the millisecond delay is scaled by 10,000
                    // ticks per millisecond before the comparison.
                    if (launch_count > LAUNCHES_UNTIL_PROMPT
                        && now > lastPromptTime + MILLIS_UNTIL_PROMPT * System.TimeSpan.TicksPerMillisecond)
                    {
                        isShown = true;
                    }
                    editor.PutInt(LAUNCHES, launch_count);
                }

                if (isShown)
                {
                    // Showing the dialog resets the counter and the waiting period, so the next
                    // prompt again needs the full thresholds.
                    editor.PutInt(LAUNCHES, 0).PutLong(LAST_PROMPT, System.DateTime.UtcNow.Ticks).Commit();

                    var dialogFragment = new RateItDialogFragment();
                    dialogFragment.Show(fragmentManager, null);
                    return true;
                }
                else
                {
                    editor.Commit();
                }

                return false;
            }

            private static ISharedPreferences GetSharedPreferences(Context context)
            {
                return context.GetSharedPreferences(PREF_NAME, FileCreationMode.Private);
            }

            public override Dialog OnCreateDialog(Bundle savedInstanceState)
            {
                return new Android.App.AlertDialog.Builder(Activity)
                    .SetTitle(APP_TITLE)
                    .SetMessage("If you enjoy using " + APP_TITLE + ", please take a moment to rate it. Thanks for your support!")
                    .SetPositiveButton("Rate " + APP_TITLE, (sender, args) =>
                    {
                        var activity = Activity;
                        StartActivity(new Intent(Intent.ActionView, Uri.Parse("market://details?id=" + activity.PackageName)));

                        var editor = GetSharedPreferences(Activity).Edit();
                        editor.PutBoolean(DISABLED, true).Commit();
                        Dismiss();
                    })
                    .SetNeutralButton("Remind me later", (sender, args) =>
                    {
                        this.Dismiss();
                    })
                    .SetNegativeButton("No, thanks", (sender, args) =>
                    {
                        var editor = GetSharedPreferences(Activity).Edit();
                        editor.PutBoolean(DISABLED, true).Commit();
                        this.Dismiss();
                    })
                    .Create();
            }
        }
    }
}
