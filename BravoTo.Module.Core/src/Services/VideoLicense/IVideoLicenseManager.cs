/*
 * Adds requesting and releasing a license per device name and account index to the license query.
 */
namespace BravoTo.Module.Core.Services.VideoLicense
{
    public interface IVideoLicenseManager : IVideoLicenseState
    {
        bool RequestLicense(string deviceName, int accountIndex);


        void ReleaseLicense(string deviceName, int accountIndex);
    }
}
