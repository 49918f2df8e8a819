/*
 * Encrypts and decrypts strings with AesCryptoBox, keyed by the constant below after its
 * characters are reversed. A fresh box is built per call, and both directions derive the key the
 * same way.
 */
using BravoTo.Module.Common.Crypt;
using System;
using System.Linq;

namespace BravoTo.WebHost.Services
{
    public static class EncryptionService
    {
        private const string EncreyptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string EncryptString(string str)
        {
            return ((IAesCryptoBox)new AesCryptoBox(Reverse(EncreyptionKey))).CryptString(str);
        }

        public static string DecryptString(string str)
        {
            return ((IAesCryptoBox)new AesCryptoBox(Reverse(EncreyptionKey))).DecryptString(str);
        }

        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
