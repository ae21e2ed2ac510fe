/*
 * Forwards status bar color calls to a single lazily created Android implementation; Current
 * throws NotImplementedInReferenceAssemblyException if the factory yields null.
 */
using SytaRia.Abstractions;
using System;
using Xamarin.Forms;

namespace SytaRia
{
    public class Platform
    {
        static readonly Lazy<IPlatform> Implementation = new Lazy<IPlatform>(() => CreateImplementation(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IPlatform Current
        {
            get
            {
                var ret = Implementation.Value;
                if (ret == null)
                {
                    throw new NotImplementedInReferenceAssemblyException();
                }
                return ret;
            }
        }

        static IPlatform CreateImplementation()
        {
            return new PlatformImplementation();
        }

        /// <summary>
        /// Takes effect on the activity registered with AndroidPlatform.Init, so that call must
        /// come first.
        /// </summary>
        public static void SetStatusBarBackgroundColor(Color color) => Current.SetStatusBarBackgroundColor(color);

        public static void SetStatusBarForgroundColor(Color color) => Current.SetStatusBarForgroundColor(color);
    }
}
