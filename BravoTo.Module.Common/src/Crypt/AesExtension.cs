using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravoTo.Module.Common.Crypt
{
	//-----------------------------------------------------
	public static class AesExtension
	{
		public static bool InitKey(string initValue, ref byte[] Key, ref byte[] IV)
		{
			try
			{
				int keyLen = 32;
				int ivLen = keyLen / 2;
				Key = new byte[keyLen];
				IV = new byte[ivLen];

				if (initValue == null) initValue = "REPLACE_WITH_INIT_VALUE";
				if (initValue.Length == 0) initValue = "REPLACE_WITH_INIT_VALUE";

				int strLen = Encoding.UTF8.GetBytes(initValue).Length;

				if (keyLen < strLen)
				{
					Array.Copy(Encoding.UTF8.GetBytes(initValue), 0, Key, 0, keyLen);
					int ivLeft = strLen - keyLen;
					if (ivLen < ivLeft)
					{
						Array.Copy(Encoding.UTF8.GetBytes(initValue), keyLen, IV, 0, ivLen);
					}
					else
					{
						Array.Copy(Encoding.UTF8.GetBytes(initValue), keyLen, IV, 0, ivLeft);
						int ivRest = ivLen - ivLeft;
						Array.Copy(Encoding.UTF8.GetBytes(initValue), 0, IV, ivLeft, ivRest);
					}
				}
				else
				{
					int restKeyZS = keyLen - strLen;
					int posKey = 0;
					int posCopy = 0;

					do
					{
						Array.Copy(Encoding.UTF8.GetBytes(initValue), posCopy, Key, posKey, strLen);
						posKey += strLen;
						restKeyZS = keyLen - posKey;
					}
					while (restKeyZS > strLen);
					var k = new System.Collections.Generic.List<byte>(Key);
					k.Reverse();
					Array.Copy(k.ToArray(), 0, IV, 0, ivLen);
				}
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
			return false;
		}

		//-----------------------------------------------------
		/// <returns>encrypted bytes</returns>
		public static byte[] TextToBytes(string message, ref byte[] Key, ref byte[] IV)
		{
			// Check arguments.
			if (message == null || message.Length <= 0)
				throw new ArgumentNullException("message");
			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");
			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");

			byte[] encrypted;
			// Create an Aes object
			// with the specified key and IV.
			using (Aes aesAlg = Aes.Create())
			{
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				// Create an encryptor to perform the stream transform.
				ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
				// Create the streams used for encryption.
				using (MemoryStream msEncrypt = new MemoryStream())
				{
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(message);
						}
						encrypted = msEncrypt.ToArray();
					}
				}
			}

			// Return the encrypted bytes from the memory stream.
			return encrypted;
		}



		public static String BytesToText(Byte[] bytes, int index, int byteCount, ref Byte[] Key, ref Byte[] IV)
		{
			// Check arguments.
			if (bytes == null || bytes.Length == 0)
				throw new ArgumentNullException("bytes");
			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");
			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");

			string plaintext = null;

			// Create an Aes object
			// with the specified key and IV.
			using (Aes aesAlg = Aes.Create())
			{
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				// Create a decryptor to perform the stream transform.
				ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.
				byte[] b = null;
				if (index == 0 && byteCount == bytes.Length)
				{
					b = bytes;
				}
				else
				{
					b = new System.Collections.Generic.List<byte>(bytes).GetRange(index, byteCount).ToArray();
				}
				using (MemoryStream msDecrypt = new MemoryStream(b))
				{
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			return plaintext;

		}


	}
}
