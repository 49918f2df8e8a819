/*
 * Adds the ECDSA key check and the HResult and message of a failed PrivateKey read, as filled in
 * by ValidateEx.
 */
namespace BravoTo.Module.Common.Models
{
    public class CertificateInfoEx : CertificateInfo
    {
        public bool HasPrivateEcdsaKeyAccess { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
