using BravoTo.Module.GarvidexTHPbx.Client;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Core.Pbx
{
    /// <summary>
    /// Orders candidate lines so that video calls go to video-capable lines first and audio calls
    /// leave those lines free. The order is stable, so the caller's order decides among equals.
    /// </summary>
    public static class PbxLineSelection
    {
        public static IEnumerable<IPbxClient> OrderByVideoPreference(IEnumerable<IPbxClient> clients, bool videoCall)
        {
            return clients.OrderBy(c => IsVideoCapable(c) == videoCall ? 0 : 1);
        }

        private static bool IsVideoCapable(IPbxClient client)
        {
            var licenseInfo = client.LicenseInfo;
            if (licenseInfo == null)
            {
                return false;
            }
            return licenseInfo.HasMcsTypeFlags ? licenseInfo.HasVideo : licenseInfo.VideoCount > 0;
        }
    }
}
