using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Mivolix.Action
{
    /// <summary>
    /// Helper class for data encryption and security.
    /// </summary>
    internal static class KeyUtility
    {
        /// <summary>
        /// Encrypt a string, based on a key.
        /// </summary>
        /// <param name="text">The string to be encrypted.</param>
        /// <param name="key">The encrypting key.</param>
        /// <returns>The encrypted string.</returns>
        public static string EncryptString(string text, string key)
        {
            byte[] bytesIn = Encoding.UTF8.GetBytes(text);
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                // DES takes an 8-byte key and IV, so the UTF-8 key bytes are fitted to that size.
                // The same bytes feed both key and IV, so DecryptString must derive them the same
                // way to read this output back.
                des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
                des.IV = ResizeBytesArray(keyBytes, des.IV.Length);

                try
                {
                    return EncryptBytes(bytesIn, des);
                }
                catch (System.ArgumentException)
                {
                    // Bad arguments are reported as CryptographicException so callers need catch
                    // only one type. WriteEncodeTextToXml depends on this.
                    throw new CryptographicException();
                }
            }
        }

        /// <summary>
        /// Encrypt a byte stream.
        /// </summary>
        /// <param name="bytesIn">The byte stream to be encrypted.</param>
        /// <param name="des">The encryption algorithm.</param>
        /// <returns>The encrypted string.</returns>
        private static string EncryptBytes(byte[] bytesIn, DESCryptoServiceProvider des)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ICryptoTransform desEncrypt = des.CreateEncryptor())
                {
                    using (CryptoStream cryptStream = new CryptoStream(ms, desEncrypt, CryptoStreamMode.Write))
                    {
                        cryptStream.Write(bytesIn, 0, bytesIn.Length);
                        // Writes the final padded block. It must run before ms.ToArray(), or the
                        // last block is missing. Example: 5 input bytes pad to 8, which gives 12
                        // Base64 characters.
                        cryptStream.FlushFinalBlock();
                    }
                    // Disposing the CryptoStream also closes ms, but ToArray still works on a
                    // closed MemoryStream.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypt a string using a key.
        /// </summary>
        /// <param name="text">The string to decrypt.</param>
        /// <param name="key">The key for decryption.</param>
        /// <returns>The decrypted string.</returns>
        public static string DecryptString(string text, string key)
        {
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                try
                {
                    // Set the secret key for the DES algorithm
                    byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                    des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
                    des.IV = ResizeBytesArray(keyBytes, des.IV.Length);

                    // Malformed Base64 raises FormatException, which is not an ArgumentException
                    // and so passes through uncaught.
                    using (MemoryStream msIn = new MemoryStream(Convert.FromBase64String(text)))
                    {
                        return DecryptFromStream(des, msIn);
                    }
                }
                catch (System.ArgumentException)
                {
                    throw new CryptographicException();
                }
            }
        }

        /// <summary>
        /// Decrypt a string read from a stream.
        /// </summary>
        /// <param name="des">The encryption algorithm.</param>
        /// <param name="msIn">The memory steam to decrypt.</param>
        /// <returns>The decrypted string.</returns>
        private static string DecryptFromStream(DESCryptoServiceProvider des, MemoryStream msIn)
        {
            using (ICryptoTransform desDecrypt = des.CreateDecryptor())
            {
                using (CryptoStream cryptStreamDecr = new CryptoStream(msIn, desDecrypt, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new StreamReader(cryptStreamDecr, Encoding.UTF8))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Resizes a byte array. 
        /// </summary>
        /// <param name="bytes">The byte array to cut from</param>
        /// <param name="newSize">The new size</param>
        /// <returns>The new byte array</returns>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            byte[] newBytes = new byte[newSize];
            // A short key is zero-padded at the end. A longer key is folded in by XOR, wrapping
            // around. Example: 10 bytes into 8 gives newBytes[0] = b0^b8 and newBytes[1] = b1^b9,
            // with bytes 2 to 7 copied.
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[i] = bytes[i];
                }
            }
            else
            {
                int j = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[j++] ^= bytes[i];
                    if (j >= newBytes.Length)
                    {
                        j = 0;
                    }
                }
            }
            return newBytes;
        }

        /// <summary>
        /// Writes encoded text to Xml file.
        /// </summary>
        /// <param name="writer">XmlWriter object pointing to the Xml file.</param>
        /// <param name="elementName">Name of Xml element.</param>
        /// <param name="text">Text to write.</param>
        /// <param name="keyword">Keyword needed in the parsing of the written Xml file later.</param>
        public static void WriteEncodeTextToXml(XmlWriter writer, string elementName, string text, string keyword)
        {
            // Empty text is written unencrypted, so an empty element always means empty text.
            if (text.Length == 0)
            {
                writer.WriteElementString(elementName, text);
                return;
            }

            try
            {
                // The keyword is the encryption key, and the same string must reach DecryptString
                // when the file is parsed.
                writer.WriteElementString(elementName, EncryptString(text, keyword));
            }
            catch (CryptographicException)
            {
                writer.WriteElementString(elementName, text);
            }
        }
    }
}
