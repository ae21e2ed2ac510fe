using System;

namespace SytaRia.Abstractions
{
    /// <summary>
    /// Interface for AppVersion
    /// </summary>
    public interface IAppVersion
    {
        /// <summary>
        /// Version of the running app.
        /// </summary>
        Version Version { get; }
    }
}
