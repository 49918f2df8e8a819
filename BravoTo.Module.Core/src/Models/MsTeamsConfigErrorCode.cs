/*
 * Error and warning codes from Microsoft Teams configuration checks, all with explicit
 * serializable values. The numbers have gaps, so code should match named members rather than
 * ranges of consecutive integers.
 */
using System;


namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum MsTeamsConfigErrorCode
    {
        UNKNOWN_ERROR = -1,
        NOT_CONFIGURED = -2,
        SERVER_URL_INVALID = -5,
        CERTIFICATE_NOT_FOUND = -10,
        CERTIFICATE_NO_PRIVATE_KEY_FOUND = -11,
        CERTIFICATE_NO_PRIVATE_KEY_ACCESS = -12,
        CERTIFICATE_EXPIRED = -13,
        CERTIFICATE_NOT_MATCH_WITH_MEDIA_FQDN = -14,
        CertificateFileNotSpecified = -20,
        CertificateFileReadFail = -21,
        CertificateInvalid = -22,
        MediaFqdnNotSpecified = -23,
        ServerUrlNotSpecified = -24,
        GatewayServerSettingsNotSpecified = -25,
        IncorrectlyConfiguredMicrosoftApiClient = -26,
        ConnectingNotPossible = -27,
        // values starting from 0 are warnings and don't prevent MS Teams services from initializing
        CERTIFICATE_WILL_EXPIRE_SOON = 5,

        // Names the web host uses for the same values
        ServerUrlInvalid = SERVER_URL_INVALID,
        /// <summary>
        /// Each alias below shares its number with an earlier member. Enum.ToString on such a value
        /// may therefore return either name, so compare values, not strings. For example,
        /// ServerLocalCertificateNotFound and CERTIFICATE_NOT_FOUND are both -10.
        /// </summary>
        ServerLocalCertificateNotFound = CERTIFICATE_NOT_FOUND,
        ServerLocalCertificateHasExpired = CERTIFICATE_EXPIRED,
        ServerLocalCertificateIsGoingToExpire = CERTIFICATE_WILL_EXPIRE_SOON,
        ServerLocalCertificatePrivateKeyNotFound = CERTIFICATE_NO_PRIVATE_KEY_FOUND,
        ServerLocalCertificateSecurityError = CERTIFICATE_NO_PRIVATE_KEY_ACCESS,
        ServerLocalCertificateAliasMissing = CERTIFICATE_NOT_MATCH_WITH_MEDIA_FQDN
    }
}
