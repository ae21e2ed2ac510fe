namespace SytaRia.Abstractions
{
    /// <summary>
    /// Interface for Toast
    /// </summary>
    public interface IToast
    {
        /// <summary>
        /// ToastLong and ToastShort differ only in how long the text stays.
        /// </summary>
        void ToastLong(string text);

        void ToastShort(string text);
    }
}
