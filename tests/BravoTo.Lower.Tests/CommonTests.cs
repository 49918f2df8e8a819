using System.IO;
using BravoTo.Module.Common.Crypt;
using BravoTo.Module.Common.Helpers;
using Xunit;

namespace BravoTo.Lower.Tests
{
    public class CommonTests
    {
        [Fact]
        public void AesCryptoBox_RoundTrips_AndAnotherKeyYieldsEmpty()
        {
            var box = new AesCryptoBox();
            var crypted = box.CryptString("Studio-Passwört 1!");

            Assert.NotEqual("Studio-Passwört 1!", crypted);
            Assert.Equal("Studio-Passwört 1!", box.DecryptString(crypted));
            Assert.Equal("", new AesCryptoBox("another key").DecryptString(crypted));
        }

        [Fact]
        public void AtomicFile_WritesNewFile_ThenReplacesIt_WithoutLeavingTempFiles()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(dir, "config.json");
            try
            {
                AtomicFile.WriteAllText(path, "first");
                Assert.Equal("first", AtomicFile.ReadAllText(path));

                AtomicFile.WriteAllText(path, "zweiter Stand");
                Assert.Equal("zweiter Stand", AtomicFile.ReadAllText(path));
                Assert.Single(Directory.GetFiles(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
