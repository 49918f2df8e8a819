/*
 * Holds a key string so callers can encrypt and decrypt text through CryptHelper's AES routines
 * without passing the key each time. The key is read on every call, so changing Key affects later
 * calls.
 */
using System;

namespace BravoTo.Module.Common.Crypt
{
	//--------------------------------
	#region >>> CryptoBox
	//--------------------------------
	public class AesCryptoBox : IAesCryptoBox
	{
		public string Key { get; set; }

		public AesCryptoBox(string key = null)
		{
			// A null key becomes a built-in default; an empty string is kept and left to InitKey's
			// own substitution.
			if (key == null)
				this.Key = "REPLACE_WITH_DEFAULT_KEY";
			else
				this.Key = key;
		}

		public String CryptString(string plainText)
		{
			return (CryptHelper.CryptStringAes(plainText, this.Key));
		}

		public String DecryptString(string CryptedHexText)
		{
			return (CryptHelper.DecryptStringAes(CryptedHexText, this.Key));
		}

	}

	//--------------------------------
	public interface IAesCryptoBox
	{
		string CryptString(string plainText);

		string DecryptString(string CryptedHexText);
	}
	//--------------------------------
	#endregion
	//--------------------------------


}
