/*
 * Validate reports only the first certificate that matches, in a single CertificateInfo; when
 * nothing matches it returns defaults with Exists false. ValidateEx adds an entry for each match
 * and records the exception code and message when reading the private key fails. It also runs a
 * separate ECDSA key check. Both first reduce the thumbprint to uppercase hex. For null or empty
 * input, Validate returns the not-found defaults, while ValidateEx returns an empty list.
 */
using BravoTo.Module.Common.Models;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BravoTo.Module.Common.Validation
{
    /// <summary>
    /// Looks up machine certificates in the LocalMachine personal store by thumbprint (the CurrentUser
    /// one where the system has no machine-wide personal store) and reports presence, key and expiry details.
    /// </summary>
    public static class CertificateValidation
    {
        public static StoreLocation PersonalStoreLocation => OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;

        public static CertificateInfo Validate(string thumbprint)
        {
            // These defaults describe a missing certificate: an empty Address and a MinValue
            // expiry, which IsExpired reports as expired. Thumbprint stays null unless a match is
            // found.
            var info = new CertificateInfo
            {
                Exists = false,
                HasPrivateKey = false,
                Address = "",
                ExpiryDate = DateTime.MinValue
            };

            if (string.IsNullOrEmpty(thumbprint)) return info;

            // Drops spaces, colons and any other non-hex characters copied along with the
            // thumbprint, then uppercases; "ab:cd 12" becomes "ABCD12".
            thumbprint = Regex.Replace(thumbprint, @"[^\da-fA-F]", string.Empty).ToUpper();

            using var store = new X509Store(StoreName.My, PersonalStoreLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly false also returns expired and untrusted certificates, so expiry is
                // reported instead of the certificate being filtered out.
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certCollection.Count > 0)
                {
                    X509Certificate2 cert = certCollection[0];
                    info.Exists = true;
                    // SimpleName gives the subject's simple name, usually its common name.
                    info.Address = cert.GetNameInfo(X509NameType.SimpleName, false);
                    info.HasPrivateKey = cert.HasPrivateKey;
                    info.ExpiryDate = cert.NotAfter;
                    info.Thumbprint = thumbprint;

                    try
                    {
                        _ = cert.PrivateKey; // will throw if caller has no access rights
                        info.HasPrivateKeyAccess = true;
                    }
                    catch
                    {
                        // The PrivateKey getter also throws for key types it does not support,
                        // such as ECDSA, so an ECDSA key read is tried before concluding there is
                        // no access.
                        try
                        {
                            // using disposes the key object right after the null check.
                            using var ecdsaKey = cert.GetECDsaPrivateKey();
                            info.HasPrivateKeyAccess = ecdsaKey != null;
                        }
                        catch
                        {
                            info.HasPrivateKeyAccess = false;
                        }
                    }
                }
            }
            finally
            {
                // Close runs even if Open or Find throws; the exception still propagates to the
                // caller.
                store.Close();
            }

            return info;
        }

        public static IEnumerable<CertificateInfoEx> ValidateEx(string thumbprint)
        {
            var info = new List<CertificateInfoEx>();
            var certificateInfo = new CertificateInfoEx
            {
                Exists = false,
                HasPrivateKey = false,
                Address = "",
                ExpiryDate = DateTime.MinValue,
                ErrorCode = 0,
                ErrorMessage = ""
            };

            // Unlike Validate, empty input gives an empty list rather than an entry with Exists
            // false.
            if (string.IsNullOrEmpty(thumbprint)) return info;

            thumbprint = Regex.Replace(thumbprint, @"[^\da-fA-F]", string.Empty).ToUpper();

            using (var store = new X509Store(StoreName.My, PersonalStoreLocation))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                    // Add is called once per matching certificate.
                    for (int i = 0; i < certCollection.Count; i++)
                    {
                        X509Certificate2 cert = certCollection[i];
                        certificateInfo.Exists = true;
                        certificateInfo.Address = cert.GetNameInfo(X509NameType.SimpleName, false);
                        certificateInfo.HasPrivateKey = cert.HasPrivateKey;
                        certificateInfo.ExpiryDate = cert.NotAfter;
                        certificateInfo.Thumbprint = thumbprint;
                        // The error fields are reset on each pass before the PrivateKey read may
                        // set them.
                        certificateInfo.ErrorCode = 0;
                        certificateInfo.ErrorMessage = "";

                        try
                        {
                            _ = cert.PrivateKey;
                            certificateInfo.HasPrivateKeyAccess = true;
                        }
                        catch (Exception e)
                        {
                            certificateInfo.HasPrivateKeyAccess = false;
                            // Records the HResult and message of the exception thrown by the
                            // PrivateKey read.
                            certificateInfo.ErrorCode = e.HResult;
                            certificateInfo.ErrorMessage = e.Message;
                        }

                        // Unlike Validate, the ECDSA check runs for every certificate and writes
                        // its own flag, so general key access and ECDSA key access are reported
                        // separately.
                        try
                        {
                            var ecdsaCert = cert.GetECDsaPrivateKey();
                            certificateInfo.HasPrivateEcdsaKeyAccess = ecdsaCert != null;
                        }
                        catch (Exception)
                        {
                            certificateInfo.HasPrivateEcdsaKeyAccess = false;
                        }

                        info.Add(certificateInfo);
                    }
                }
                finally
                {
                    store.Close();
                }
            }

            return info;
        }
    }
}
