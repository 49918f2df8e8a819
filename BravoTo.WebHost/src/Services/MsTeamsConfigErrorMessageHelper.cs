/*
 * Turns a set of Microsoft Teams configuration error codes into one user-facing message. The
 * checks run in a fixed priority order and the first code found decides the text; with both
 * HasExpired and IsGoingToExpire present, the expired message is returned. The thumbprint appears
 * only in the not-found message and the media FQDN only in the alias message. Any set with none of
 * the listed codes, including an empty one, gives the generic unknown-error text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Services;

public static class MsTeamsConfigErrorMessageHelper
{
    /// <summary>
    /// The thumbprint is inserted verbatim inside quotes, so ABCD12 gives: Certificate with
    /// thumbprint "ABCD12" not found.
    /// </summary>
    public static string GetMessage(IEnumerable<MsTeamsConfigErrorCode> errors, string certificateThumbprint, string mediaFqdn)
    {
        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificateNotFound))
        {
            return $"Certificate with thumbprint \"{certificateThumbprint}\" not found.";
        }

        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificateHasExpired))
        {
            return
                $"The certificate has expired. Please renew the certificate.";
        }
        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificateAliasMissing))
        {
            return 
                $"The certificate address does not match with the media-FQDN {mediaFqdn}.";
        }

        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificateSecurityError))
        {
            return 
                $"The user under which the process is running cannot access the private key of the certificate.";
        }
        
        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificatePrivateKeyNotFound))
        {
            return 
                $"No private key was found for the specified certificate.";
        }
        
        if (errors.Contains(MsTeamsConfigErrorCode.ServerLocalCertificateIsGoingToExpire))
        {
            return "Your Microsoft Teams certificate will expire soon.";
        }
        if (errors.Contains(MsTeamsConfigErrorCode.ServerUrlInvalid))
        {
            return "The server URL is invalid or does not point to this instance.";
        }
        return "An unknown Microsoft Teams configuration error occurred.";
    }
}
