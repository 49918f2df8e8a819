using System;

namespace BravoTo.Module.Core.Ndi
{
    /// <summary>
    /// Notifies if a smart panel extension is activated by the wall.
    /// </summary>
    internal interface INdiExtensionLicenseProvider
    {
        /// <summary>
        /// Fires if the license state of any studio has changed.
        /// </summary>
        event Action<string> NdiExtensionLicensesUpdated;


        /// <summary>
        /// Checks if a smart panel extension license is available.
        /// </summary>
        bool LicenseAvailable(string deviceName, int studio);
    }
}
