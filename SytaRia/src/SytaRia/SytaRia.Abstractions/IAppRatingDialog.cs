namespace SytaRia.Abstractions
{
    /// <summary>
    /// Interface for AppRatingDialog
    /// </summary>
    public interface IAppRatingDialog
    {
        /// <summary>
        /// Returns true only when the prompt was displayed on this call.
        /// </summary>
        bool Show();

        void GoToStoreListing();
    }
}
