/*
 * Static entry point that forwards rating calls to one lazily created Android implementation. With
 * PublicationOnly, racing threads may each build an instance but all get the published one, and a
 * throwing factory is retried on the next access.
 */
using SytaRia.Abstractions;
using System;

namespace SytaRia
{
    /// <summary>
    /// Cross platform AppRatingDialog implemenations
    /// </summary>
    public static class AppRatingDialog
    {
        static readonly Lazy<IAppRatingDialog> Implementation = new Lazy<IAppRatingDialog>(() => CreateImplementation(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Current implementation to use
        /// </summary>
        public static IAppRatingDialog Current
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

        static IAppRatingDialog CreateImplementation()
        {
            return new AppRatingDialogImplementation();
        }

        /// <summary>
        /// Returns true only when the dialog was shown on this call.
        /// </summary>
        public static bool Show() => Current.Show();

        public static void GoToStoreListing() => Current.GoToStoreListing();
    }
}
