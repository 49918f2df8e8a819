/*
 * Holds the Teams server URL, the media FQDN, the selected certificate with the certificates
 * available for it, and the internal and public media ports.
 */
using System.Collections.Generic;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class TeamsConnectionSettingsModel
    {
        public string ServerUrl { get; set; }
        public string MediaFqdn { get; set; }
        public string Certificate { get; set; }
        public IList<CertificateInfoModel> AvailableCertificates { get; set; }
        /// <summary>
        /// The internal and public ports are separate values, and nothing here ties them together.
        /// </summary>
        public int InternalMediaPort { get; set; }
        public int PublicMediaPort { get; set; }
        public bool SkipLocalServerUrlReachableTest { get; set; }
    }

    public class CertificateInfoModel
    {
        public string Address { get; set; }
        public string CertificateAuthority { get; set; }
        /// <summary>
        /// A string rather than a DateTime, so no date parsing or comparison happens here.
        /// </summary>
        public string ExpiryDate { get; set; }
        public string Thumbprint { get; set; }
    }
}
