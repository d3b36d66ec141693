/*
 * Decrypts an AES ciphertext into a string by running an in-memory stream through a decryptor and
 * reading all text from it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DistributionServer
{
    public class CommonTask
    {
        /// <summary>
        /// AES decryption of the built-in ("Default") patterns.
        /// </summary>
        public string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            using (Aes ObjAes = Aes.Create())
            {
                // The key must be 16, 24 or 32 bytes, or this setter throws.
                ObjAes.Key = Key;
                ObjAes.IV = IV;
                using (ICryptoTransform ObjDecryptor = ObjAes.CreateDecryptor(ObjAes.Key, ObjAes.IV))
                using (MemoryStream ObjMemoryStream = new MemoryStream(cipherText))
                using (CryptoStream ObjCryptoStream = new CryptoStream(ObjMemoryStream, ObjDecryptor, CryptoStreamMode.Read))
                using (StreamReader ObjReader = new StreamReader(ObjCryptoStream))
                {
                    // Reads the text as UTF-8 by default; a wrong key or IV usually fails padding
                    // here with a CryptographicException.
                    return ObjReader.ReadToEnd();
                }
            }
        }
    }
}
