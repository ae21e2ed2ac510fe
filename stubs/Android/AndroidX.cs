// Stand-in for AndroidX.Fragment: the fragment activity, its fragment manager and the dialog
// fragment that shows the dialog it creates. Only the members that BrisaTix and SytaRia call.
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity
    {
        public FragmentActivity()
        {
            SupportFragmentManager = new FragmentManager(this);
        }

        public FragmentManager SupportFragmentManager { get; }
    }

    public class FragmentManager
    {
        internal FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        internal FragmentActivity Activity { get; }
    }

    public class DialogFragment
    {
        private Dialog m_Dialog;

        public FragmentActivity Activity { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => null;

        public void Show(FragmentManager manager, string tag)
        {
            Activity = manager.Activity;
            m_Dialog = OnCreateDialog(null);
            m_Dialog.Show();
        }

        public void Dismiss()
        {
            m_Dialog?.Dismiss();
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }
    }
}
