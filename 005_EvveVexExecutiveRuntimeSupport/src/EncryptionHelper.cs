using System;
using System.IO;
using System.Security.Cryptography;

namespace EvveVex.Executive {

	/// <summary>
	/// Symmetric encryption helpers.
	/// </summary>
	public static class EncryptionHelper {

		/// <summary>
		/// Encrypts the UTF-8 bytes of the text with AES (CBC, PKCS7 padding) under the given key
		/// and IV.
		/// </summary>
		public static byte[] EncryptToAES(string plainText, byte[] key, byte[] iv)
		{
			using (var aes = Aes.Create())
			using (var encryptor = aes.CreateEncryptor(key, iv))
			using (var output = new MemoryStream())
			{
				using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
				using (var writer = new StreamWriter(cryptoStream))
				{
					writer.Write(plainText);
				}
				return output.ToArray();
			}
		}
	}
}
