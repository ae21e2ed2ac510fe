/*
 * Decides on each call whether to show a rate-the-app dialog, keeping a launch counter, the last
 * prompt time in UTC ticks and a disabled flag in private shared preferences.
 * AndroidAppRatingDialog.Show passes the current main activity to RateItDialogFragment.Show, which
 * updates that state. Once the disabled flag is set, counting and prompting stop.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Fragment.App;
using Android.OS;

namespace SolraFen.Droid
{
	/// <summary>
	/// Shorthand method calls for dialog.
	/// </summary>
	public static class AndroidAppRatingDialog
	{
		public static bool Show()
		{
			// The cast requires the main activity to be a FragmentActivity.
			return RateItDialogFragment.Show(global::BrisaTix.Droid.MainActivity.CurrentInstance, ((FragmentActivity)global::BrisaTix.Droid.MainActivity.CurrentInstance).SupportFragmentManager);
		}
	}

	/// <summary>
	/// Dialog asking the user to rate the app.
	/// </summary>
	public class RateItDialogFragment : AndroidX.Fragment.App.DialogFragment
	{
		private static int LAUNCHES_UNTIL_PROMPT = 0;
		private static int DAYS_UNTIL_PROMPT = 0;
		/// <summary>
		/// Computed once at type initialization from DAYS_UNTIL_PROMPT, which is declared above it;
		/// zero days gives 0 ms.
		/// </summary>
		private static long MILLIS_UNTIL_PROMPT = DAYS_UNTIL_PROMPT * 24L * 60 * 60 * 1000;

		private static string PREF_NAME = "APP_RATER";
		private static string LAST_PROMPT = "LAST_PROMPT";
		private static string LAUNCHES = "LAUNCHES";
		private static string DISABLED = "DISABLED";

		private static string APP_TITLE = "BrisaTix";

		public static bool Show(Context context, AndroidX.Fragment.App.FragmentManager fragmentManager)
		{
			bool rateDialogStarted = false;
			var preferences = GetSharedPreferences(context);
			var editor = preferences.Edit();
			long timeNow = DateTime.UtcNow.Ticks;
			long lastPromptTime = preferences.GetLong(LAST_PROMPT, 0);

			// The first call records now as the baseline, so with a zero delay timeNow equals
			// lastPromptTime and the strict comparison below fails: no prompt on the first call.
			if (lastPromptTime == 0)
			{
				lastPromptTime = timeNow;
				editor.PutLong(LAST_PROMPT, lastPromptTime);
			}

			if (!preferences.GetBoolean(DISABLED, false))
			{
				int launches = preferences.GetInt(LAUNCHES, 0) + 1;
				// Stored times are ticks, so milliseconds are converted at 10,000 ticks each.
				if ((launches > LAUNCHES_UNTIL_PROMPT) && (timeNow > (lastPromptTime + MILLIS_UNTIL_PROMPT * TimeSpan.TicksPerMillisecond)))
				{
					rateDialogStarted = true;
				}
				editor.PutInt(LAUNCHES, launches);
			}

			if (rateDialogStarted)
			{
				// Showing resets the counter and restarts the delay from now.
				editor.PutInt(LAUNCHES, 0).PutLong(LAST_PROMPT, DateTime.UtcNow.Ticks).Commit();
				(new RateItDialogFragment()).Show(fragmentManager, null);
				return true;
			}

			// Commits even without a prompt so the count and baseline persist.
			editor.Commit();
			return false;
		}

		private static ISharedPreferences GetSharedPreferences(Context context)
		{
			return context.GetSharedPreferences(PREF_NAME, FileCreationMode.Private);
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			return new AlertDialog.Builder(Activity)
				.SetTitle(APP_TITLE)
				.SetMessage("If you enjoy using " + APP_TITLE + ", please take a moment to rate it. Thanks for your support!")
				.SetPositiveButton("Rate " + APP_TITLE, (sender, args) => {
					StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + Activity.PackageName)));
					GetSharedPreferences(Activity).Edit().PutBoolean(DISABLED, true).Commit();
					Dismiss();
				})
				.SetNeutralButton("Remind me later", (sender, args) => {
					// Leaves stored state unchanged, so a later qualifying call prompts again.
					Dismiss();
				})
				.SetNegativeButton("No, thanks", (sender, args) => {
					// Declining sets the same flag as rating.
					GetSharedPreferences(Activity).Edit().PutBoolean(DISABLED, true).Commit();
					Dismiss();
				})
				.Create();
		}
	}
}
