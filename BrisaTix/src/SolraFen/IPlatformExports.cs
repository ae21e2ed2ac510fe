/*
 * Declares a platform hook that shows an app-rating dialog and returns a bool.
 */
namespace SolraFen
{
    public interface IPlatformExports
    {
        bool ShowAppRatingDialog();
    }
}
