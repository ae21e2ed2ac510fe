/*
 * Forwards toast requests to a single lazily created Android implementation, which shows the text
 * for a long or short duration using the application context rather than an activity.
 */
using SytaRia.Abstractions;
using System;

namespace SytaRia
{
    /// <summary>
    /// Cross platform Toast implemenations
    /// </summary>
    public class Toast
    {
        static readonly Lazy<IToast> Implementation = new Lazy<IToast>(() => CreateImplementation(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Current implementation to use
        /// </summary>
        public static IToast Current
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

        static IToast CreateImplementation()
        {
            return new ToastImplementation();
        }

        /// <summary>
        /// Needs no AndroidPlatform.Init call, since the implementation uses the application
        /// context.
        /// </summary>
        public static void ToastLong(string text) => Current.ToastLong(text);

        public static void ToastShort(string text) => Current.ToastShort(text);
    }
}
