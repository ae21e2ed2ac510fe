/*
 * Declares the platform calls that set the status bar's background and foreground colors.
 */
using Xamarin.Forms;

namespace SytaRia.Abstractions
{
    /// <summary>
    /// Interface for Platform
    /// </summary>
    public interface IPlatform
    {
        void SetStatusBarBackgroundColor(Color color);

        void SetStatusBarForgroundColor(Color color);
    }
}
