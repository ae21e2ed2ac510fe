/*
 * Sets up the Xamarin.Forms application: it records the name of its own assembly and shows the
 * web-view page as the only screen.
 */
using System.Reflection;
using Xamarin.Forms;

namespace BrisaTix
{
    public class App : Application
    {
        /// <summary>
        /// Read once through reflection on the assembly that holds App, when the type is first
        /// used.
        /// </summary>
        public static string AssemblyName = Assembly.GetAssembly(typeof(App)).GetName().Name;

        public App()
        {
            // The page builds the web view and the USB device handler, but no device scan starts
            // until the web content asks for one.
            MainPage = new HybridWebViewPage();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
