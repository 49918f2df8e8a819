/*
 * Checks three helpers of the common module. An AES string box must round-trip text and yield an
 * empty string under a different key. A file writer must replace content without leaving extra
 * files, and a certificate lookup must find a certificate by thumbprint in the current user's
 * store.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BravoTo.Module.Common.Crypt;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Common.Validation;
using Xunit;

namespace BravoTo.Lower.Tests
{
    public class CommonTests
    {
        [Fact]
        public void AesCryptoBox_RoundTrips_AndAnotherKeyYieldsEmpty()
        {
            // The parameterless box and the one built with "another key" must not share a key, or
            // the empty-string assertion below would fail.
            var box = new AesCryptoBox();
            var crypted = box.CryptString("Studio-Passwört 1!");

            Assert.NotEqual("Studio-Passwört 1!", crypted);
            Assert.Equal("Studio-Passwört 1!", box.DecryptString(crypted));
            Assert.Equal("", new AesCryptoBox("another key").DecryptString(crypted));
        }

        [Fact]
        public void AtomicFile_WritesNewFile_ThenReplacesIt_WithoutLeavingTempFiles()
        {
            // A fresh temp directory lets the single-file check see only what AtomicFile writes;
            // the finally removes it with its contents.
            var dir = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(dir, "config.json");
            try
            {
                AtomicFile.WriteAllText(path, "first");
                Assert.Equal("first", AtomicFile.ReadAllText(path));

                AtomicFile.WriteAllText(path, "zweiter Stand");
                Assert.Equal("zweiter Stand", AtomicFile.ReadAllText(path));
                // One file after the replacement shows that no temporary copy was left beside
                // config.json.
                Assert.Single(Directory.GetFiles(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    
        [Fact]
        public void CertificateValidation_FindsCurrentUserCertificateByThumbprint()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=media.studio.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity from yesterday to thirty days ahead makes the certificate current whenever
            // the test runs.
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The certificate is added to the real CurrentUser store and removed in finally, so
            // the store is left as it was.
            store.Add(cert);
            try
            {
                // A lower-case thumbprint still finds it, and Address is taken from the subject's
                // CN.
                var info = CertificateValidation.Validate(cert.Thumbprint.ToLower());
                Assert.True(info.Exists && info.HasPrivateKey && info.HasPrivateKeyAccess);
                Assert.Equal("media.studio.test", info.Address);
                Assert.Single(CertificateValidation.ValidateEx(cert.Thumbprint));
                Assert.False(CertificateValidation.Validate("00112233445566778899AABBCCDDEEFF00112233").Exists);
            }
            finally
            {
                store.Remove(cert);
            }
        }
    }
}
