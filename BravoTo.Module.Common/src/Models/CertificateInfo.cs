/*
 * Carries what CertificateValidation finds for a thumbprint: whether the certificate exists, its
 * subject name, private key flags and expiry.
 */
namespace BravoTo.Module.Common.Models
{
    using System;
    public class CertificateInfo
    {
        public string Thumbprint { get; set; }

        public bool Exists { get; set; }

        public bool HasPrivateKey { get; set; }

        public bool HasPrivateKeyAccess { get; set; }

        public string Address { get; set; }

        public DateTime ExpiryDate { get; set; }

        public bool IsExpired
        {
            // X509Certificate2.NotAfter is in local time, which matches DateTime.Now; the MinValue
            // default for a missing certificate reads as expired.
            get => (ExpiryDate - DateTime.Now).TotalDays <= 0;
        }
    }
}
