using System;

namespace SytaRia.Abstractions
{
    /// <summary>
    /// Thrown when a cross platform call finds no platform implementation
    /// </summary>
    public class NotImplementedInReferenceAssemblyException : NotImplementedException
    {
        /// <summary>
        /// The message tells the caller to reference the package from the platform app project,
        /// where the implementation lives.
        /// </summary>
        public NotImplementedInReferenceAssemblyException()
            : base("This functionality is not implemented in the portable version of this assembly. You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.")
        {
        }
    }
}
