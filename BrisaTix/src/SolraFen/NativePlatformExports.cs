/*
 * Gives shared code one static entry point to a platform service, resolving it through
 * DependencyService on first use and caching it.
 */
using Xamarin.Forms;

namespace SolraFen
{
    public static class NativePlatformExports
    {
        private static IPlatformExports m_PlatformExportsInstance;

        private static IPlatformExports GetInstance()
        {
            // A null result is not cached, so the lookup is retried on the next call.
            if(m_PlatformExportsInstance == null)
            {
                m_PlatformExportsInstance = DependencyService.Get<IPlatformExports>();
            }
            return m_PlatformExportsInstance;
        }

        public static bool ShowAppRatingDialog()
        {
            return GetInstance().ShowAppRatingDialog();
        }
    }
}
