/*
 * Turns strings into hex text and back, either with a reversible bit flip per character or with
 * AES, and appends a CRC-X25 of the plaintext so decoding can detect a mismatch. The AES pair
 * derives key and IV through AesExtension.InitKey and falls back to the bit-flip pair when that
 * fails. Each encode method is read back only by its own decode partner, since their hex layouts
 * differ. The SHA-256 helpers hash a token placed before the UTF-8 password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BravoTo.Module.Common.Crypt
{
	/// <summary>
	/// Wrapper class for encryption and decryption
	/// </summary>
	public class CryptHelper
	{
		/// <summary>
		/// CRC-X25 für eine Bytefolge
		/// </summary>
		public static ushort garvidexCrc(Byte[] p)
		{
			//Berechnet die CRC einer beliebigen Datenfolge (char- Feld)
			UInt32 data;
			UInt32 sreg;
			UInt32 i = 0;
			int count;

			count = p.Length;

			// Reflected CRC-16/X-25: the register starts at 0xFFFF, each byte is XORed in and
			// shifted right eight times, XORing 0x8408 whenever a 1 drops out, and the result is
			// complemented.
			sreg = 0xFFFF;
			while ((--count) >= 0)
			{
				data = p[i];

				i++;

				sreg = (ushort)(sreg ^ data);

				for (data = 0; data < 8; ++data)
				{
					if ((sreg & 1) != 0)
					{
						sreg = (ushort)(sreg >> 1);
						sreg = (ushort)(sreg ^ 0x8408);
					}
					else
					{
						sreg = (ushort)(sreg >> 1);
					}

				}
			}

			sreg = (ushort)~sreg;
			return ((ushort)(sreg & 0xFFFF));
		}

		/// <summary>
		/// Same CRC over the first count chars, but a char above 0xFF XORs all 16 bits into the
		/// register, so this is not the CRC of the UTF-8 bytes.
		/// </summary>
		private static UInt32 crcX25(Char[] p, int count)
		{

			UInt32 data;
			UInt32 sreg;
			UInt32 i = 0;

			sreg = 0xFFFF;
			while ((--count) >= 0)
			{
				data = p[i];

				i++;

				sreg = (ushort)(sreg ^ data);

				for (data = 0; data < 8; ++data)
				{
					if ((sreg & 1) != 0)
					{
						sreg = (ushort)(sreg >> 1);
						sreg = (ushort)(sreg ^ 0x8408);
					}
					else
					{
						sreg = (ushort)(sreg >> 1);
					}

				}
			}

			sreg = (ushort)~sreg;
			return ((ushort)(sreg & 0xFFFF));
		}

		/// <summary>
		/// Method for CRC CRYPT ! NOT SAFE but fast and with minimal additional memory usage
		/// </summary>
		public static string CryptString(string plainText)
		{
			if (plainText == null) return null;

			Int32 lPlain;
			String s;
			Int32 i;

			char c;
			Char[] outchar;
			StringBuilder sBuilder;
			String crcStr;
			uint crc;

			lPlain = plainText.Length;
			outchar = new char[lPlain];

			crcStr = "";

			if (lPlain > 0)
			{
				char[] ba = plainText.ToCharArray();
				// The CRC covers the untransformed plaintext and is appended as four uppercase hex
				// digits.
				crc = crcX25(ba, lPlain);
				crcStr = crc.ToString("X4");

				uint cout;

				for (i = 0; i < lPlain; i++)
				{
					c = ba[i];
					// Newlines pass through unchanged, and DecryptString skips them the same way.
					if (c == '\n' || c == '\r')
					{
						outchar[i] = c;
					}
					else
					{
						cout = (uint)c;
						// Flips the bits in 0xAAAA and keeps those in 0x5555, so applying it twice
						// restores the char: 'A' (0x0041) becomes 0xAAEB, and 0xAAEB becomes
						// 0x0041 again.
						cout = ((cout ^ 0xFFFF) & 0xAAAA) + ((cout) & 0x5555);
						outchar[i] = (Char)cout;
					}
				}
				s = new String(outchar);
				s += crcStr;
			}
			else
			{
				s = "";
			}

			sBuilder = new StringBuilder();
			var ls = s.ToCharArray();
			for (i = 0; i < ls.Length; i++)
			{
				// Plain chars take four hex digits each, while the CRC's ASCII hex digits take two
				// each. For n chars the output is 4n + 8 digits plus the newline, and empty input
				// gives just "\n".
				sBuilder.Append(((int)(ls[i])).ToString(i < lPlain ? "X4" : "X2"));
			}
			sBuilder.Append('\n');
			return (sBuilder.ToString());
		}

		/// <summary>
		/// Method to decrypt Strings provided by the above method. Be cautious about Strings from other sources.
		/// </summary>
		public static string DecryptString(string CryptedHexText)
		{
			if (CryptedHexText == null) return null;

			Int32 lin;
			int i, lPlain, lCrc = 4;
			String s_in;
			char[] ch;
			int cc;
			uint crc;

			// Integer division drops the trailing newline: 4n + 9 chars give n + 2 groups. A group
			// that does not parse becomes char 0.
			lin = CryptedHexText.Length / 4;
			ch = new char[lin];
			for (i = 0; i < lin; i++)
			{
				if (Int32.TryParse(CryptedHexText.Substring(i * 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cc))
				{
					ch[i] = (char)cc;
				}
				else
				{
					ch[i] = (char)0;
				}
			}

			// The last two groups hold the CRC text, and each is split into high and low byte
			// chars: "31324142" gives 0x3132 and 0x4142, then "12AB".
			lPlain = lin - (lCrc / 2);
			// Input shorter than eight hex digits yields an empty string.
			if (lPlain < 0) return "";
			s_in = "";
			for (i = 0; i < (lCrc / 2); i++)
			{
				s_in = s_in +
					((char)(ch[lPlain + i] >> 8)).ToString();
				s_in = s_in +
					((char)(ch[lPlain + i] & 0xFF)).ToString();
			}

			char[] decrypt = new char[lPlain];

			if (lPlain > 0)
			{
				// Unreadable CRC text counts as 0, which then fails the comparison unless the
				// computed CRC is also 0.
				if (!UInt32.TryParse(s_in, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out crc))
				{
					crc = 0;
				}

				uint cout;
				char c;
				for (i = 0; i < lPlain; i++)
				{
					c = ch[i];
					if (c == '\n' || c == '\r')
					{
						decrypt[i] = c;
					}
					else
					{
						cout = c;
						cout = ((cout ^ 0xFFFF) & 0xAAAA) + ((cout) & 0x5555);
						decrypt[i] = (char)cout;
					}
				}

				uint ccompute = crcX25(decrypt, lPlain);

				// On mismatch the first char is set to NUL as the only signal, and the rest is
				// still returned.
				if (crc != ccompute)
				{
					decrypt[0] = (char)0;
				}
			}


			return (new String(decrypt));
		}

		/// <summary>
		/// Method for AES CRYPT
		/// </summary>
		/// <param name="plainText"></param>
		/// <param name="keyWord"></param>
		public static string CryptStringAes(string plainText, string keyWord)
		{
			if (plainText == null) return null;

			var Key = new byte[1];
			var IV = new byte[1];
			// If the key cannot be derived, the text is encoded with the bit-flip format instead.
			if (AesExtension.InitKey(keyWord, ref Key, ref IV) == false)
			{
				return (CryptString(plainText));
			}

			Int32 lPlain;
			String s;

			StringBuilder sBuilder;
			String crcStr;
			uint crc;

			lPlain = plainText.Length;

			crcStr = "";

			if (lPlain > 0)
			{
				char[] ba = plainText.ToCharArray();
				crc = crcX25(ba, lPlain);
				crcStr = crc.ToString("X4");

				var cryptbytes = AesExtension.TextToBytes(plainText, ref Key, ref IV);

				sBuilder = new StringBuilder();
				foreach (byte cb in cryptbytes)
				{
					// Each ciphertext byte takes two hex digits, followed by the four-digit CRC of
					// the plaintext chars. Empty plaintext gives "".
					sBuilder.Append(((int)(cb)).ToString("X2"));
				}

				sBuilder.Append(crcStr);
				s = sBuilder.ToString();
			}
			else
			{
				s = "";
			}
			return (s);
		}

		public static string DecryptStringAes(string CryptedHexText, string keyWord)
		{
			if (CryptedHexText == null) return null;

			var Key = new byte[1];
			var IV = new byte[1];
			if (AesExtension.InitKey(keyWord, ref Key, ref IV) == false)
			{
				return (DecryptString(CryptedHexText));
			}

			String result = "";

			try
			{
				int lin;
				lin = CryptedHexText.Length / 2; // 2 hexchars == 1 Byte

				int i, lPlain, lCrc = 4;
				Byte cb;
				Byte[] cinbytes = new byte[lin];

				// The last four hex chars hold the CRC, so lPlain is the ciphertext byte count: 36
				// hex chars give lin 18 and lPlain 16.
				lPlain = lin - (lCrc / 2);
				for (i = 0; i < lPlain; i++)
				{
					if (byte.TryParse(CryptedHexText.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cb))
					{
						cinbytes[i] = cb;
					}
					else
					{
						cinbytes[i] = (Byte)0;
					}
				}

				if (lPlain > 0)
				{
					uint crc = 0;

					// the last 4 hex chars are the 16 bit crc
					if (!UInt32.TryParse(CryptedHexText.Substring(lPlain * 2, lCrc), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out crc))
					{
						crc = 0;
					}

					// A wrong key or damaged data can throw here, and the catch below turns that
					// into "".
					result = AesExtension.BytesToText(cinbytes, 0, lPlain, ref Key, ref IV);
					uint ccompute = crcX25(result.ToCharArray(), result.Length);

					// A CRC mismatch also yields "", so callers cannot tell failure from empty
					// plaintext.
					if (crc != ccompute)
					{
						result = "";
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
				result = "";
			}
			return result;

		}




		//-----------------------------------------------------
		//-----------------------------------------------------
		//-----------------------------------------------------

		public static Byte[] GetSha256PasswordHash(string password, byte[] token)
		{
			if (token != null)
			{
				// The token bytes come first and the UTF-8 password follows.
				byte[] pwBytes = String.IsNullOrEmpty(password) ? new byte[0] : Encoding.UTF8.GetBytes(password);

				byte[] all = new byte[pwBytes.Length + token.Length];

				token.CopyTo(all, 0);
				pwBytes.CopyTo(all, token.Length);

				//Create a new instance of the SHA256Managed object.
				SHA256Managed oSHA256 =
					new SHA256Managed();

				return oSHA256.ComputeHash(all);
			}
			else if (!String.IsNullOrEmpty(password))
			{
				byte[] plainBytes = Encoding.UTF8.GetBytes(password);
				byte[] all = new byte[plainBytes.Length];

				plainBytes.CopyTo(all, 0);

				//Create a new instance of the SHA256Managed object.
				SHA256Managed oSHA256 =
					new SHA256Managed();

				//Hash the converted byte array and return it.
				return (oSHA256.ComputeHash(all));
			}
			else return new byte[0];
		}

		public static Boolean CheckSha256PasswordHash(Byte[] Hash, string password, byte[] token)
		{
			byte[] pwBytes = String.IsNullOrEmpty(password) ? new byte[0] : Encoding.UTF8.GetBytes(password);

			// Builds the same token-then-password layout as GetSha256PasswordHash so the digests
			// can be compared byte by byte.
			byte[] all = new byte[pwBytes.Length + (token == null ? 0 : token.Length)];

			if (token != null)
			{
				token.CopyTo(all, 0);
				pwBytes.CopyTo(all, token.Length);
			}
			else
			{
				pwBytes.CopyTo(all, 0);
			}

			SHA256Managed oSHA256 = new SHA256Managed();

			byte[] cd = oSHA256.ComputeHash(all);

			// A null stored hash never matches.
			return (Hash != null && Hash.SequenceEqual(cd));
		}

		public static string GetSha256PasswordHash(string password, string token)
		{
			// Null parts concatenate as empty, and the result is 64 lowercase hex digits.
			String all = token + password;
			byte[] data = Encoding.UTF8.GetBytes(all);
			data = new SHA256Managed().ComputeHash(data);

			StringBuilder sb = new StringBuilder();
			foreach (byte b in data)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}




	}

}
