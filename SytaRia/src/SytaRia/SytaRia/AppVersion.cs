/*
 * Exposes the app version through a lazily created Android implementation and formats it with a
 * leading v, so Version 1.2.5 gives "v1.2.5".
 */
using SytaRia.Abstractions;
using System;

namespace SytaRia
{
    public static class AppVersion
    {
        static readonly Lazy<IAppVersion> Implementation = new Lazy<IAppVersion>(() => CreateImplementation(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IAppVersion Current
        {
            get
            {
                // A null implementation is reported as NotImplementedInReferenceAssemblyException
                // instead of a null reference on later calls.
                var ret = Implementation.Value;
                if (ret == null)
                {
                    throw new NotImplementedInReferenceAssemblyException();
                }
                return ret;
            }
        }

        static IAppVersion CreateImplementation()
        {
            return new AppVersionImplementation();
        }

        public static Version Version => Current.Version;
        public static string ToString() => $"v{Version}";
    }
}
