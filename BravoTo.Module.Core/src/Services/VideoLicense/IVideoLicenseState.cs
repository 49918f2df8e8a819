/*
 * License query per device name and account index, returning a bool.
 */
namespace BravoTo.Module.Core.Services.VideoLicense
{
    public interface IVideoLicenseState
    {
        bool HasLicense(string deviceName, int accountIndex);
    }
}
