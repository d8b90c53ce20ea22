/*
 * Reversibly encrypts text for storage as a marked Base64 string and restores it. EncryptMessage
 * derives a Triple DES key from a fixed password, encrypts the UTF-8 bytes and puts the ENC:
 * marker in front. DecryptMessage checks for that marker, undoes the same steps, and returns
 * unmarked text as it is. The two methods share no state, but they must build the same key and IV.
 * Both return their input when an exception occurs.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Lorvevex.InstallationWizard.Utilities
{
    /// <summary>
    /// class for encrypting and decrypting strings
    /// </summary>
    public class Security
    {
        /// <summary>
        /// Hardcoded password for encryption
        /// </summary>
        private const string EncryptionPassword = "{ENCRYPTION-PASSWORD-PLACEHOLDER}";
        /// <summary>
        /// denotes if values is encrypted or not
        /// </summary>
        private const string ENCRYPTION_DENOTER = "ENC:";
        /// <summary>
        /// constructor
        /// </summary>
        public Security()
        {

        }
        /// <summary>
        /// Encrypts a specified string and returns the result.
        /// </summary>
        /// <param name="plainMessage">The message to encrypt.</param>
        /// <returns>Returns the encrypted string</returns>
        public static string EncryptMessage(string plainMessage)
        {
            string encryptionResult = string.Empty;

            CryptoStream cryptoStream = null;

            try
            {
                // Null or empty input skips encryption, and the final return turns it into just
                // the ENC: marker. DecryptMessage maps that marker back to an empty string.
                if (!string.IsNullOrEmpty(plainMessage) && !plainMessage.StartsWith(ENCRYPTION_DENOTER))
                {
                    TripleDESCryptoServiceProvider encryptionProvider = new TripleDESCryptoServiceProvider();

                    encryptionProvider.IV = new byte[8];

                    PasswordDeriveBytes passwordDerivation = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);

                    // CryptDeriveKey with 128 bits gives a 16-byte key, a length Triple DES
                    // accepts. DecryptMessage derives the same key and IV, so changing one method
                    // alone leaves stored values undecryptable.
                    encryptionProvider.Key = passwordDerivation.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

                    using (MemoryStream memoryStream = new MemoryStream(plainMessage.Length * 2))
                    {
                        cryptoStream = new CryptoStream(memoryStream, encryptionProvider.CreateEncryptor(), CryptoStreamMode.Write);

                        byte[] messageBytes = System.Text.UTF8Encoding.UTF8.GetBytes(plainMessage);

                        cryptoStream.Write(messageBytes, 0, messageBytes.Length);
                        // Flushing writes the padded last 8-byte block. For example, 5 UTF-8 bytes
                        // become 8 cipher bytes and 12 Base64 characters. Without the flush, the
                        // tail stays buffered and is lost.
                        cryptoStream.FlushFinalBlock();

                        byte[] encryptedMessageBytes = new byte[memoryStream.Length];

                        // Writing left the position at the end, so it is rewound before the whole
                        // buffer is read back.
                        memoryStream.Position = 0;

                        memoryStream.Read(encryptedMessageBytes, 0, (int)memoryStream.Length);

                        encryptionResult = Convert.ToBase64String(encryptedMessageBytes);
                    }

                }
                else
                {
                    encryptionResult = plainMessage;
                }
            }
            catch
            {
                // On any encryption error the plain text is returned, still with the marker added
                // by the final return.
                encryptionResult = plainMessage;
            }
            finally
            {
                if (cryptoStream != null)
                    cryptoStream.Close();
            }

            return ENCRYPTION_DENOTER + encryptionResult;
        }
        /// <summary>
        /// Decrypts a specified string and returns the result.
        /// </summary>
        /// <param name="encryptedBase64">The message to decrypt.</param>
        /// <returns>Returns the decrypted string</returns>
        internal static string DecryptMessage(string encryptedBase64)
        {
            string decryptionResult = string.Empty;

            CryptoStream cryptoStream = null;

            try
            {

                // A length above 4 requires content after the four-character marker. A null input
                // throws on StartsWith, and the catch returns null.
                if (encryptedBase64.StartsWith(ENCRYPTION_DENOTER) && encryptedBase64 != null && encryptedBase64.Length > 4)
                {
                    encryptedBase64 = encryptedBase64.Replace(ENCRYPTION_DENOTER, "");

                    TripleDESCryptoServiceProvider encryptionProvider = new TripleDESCryptoServiceProvider();

                    encryptionProvider.IV = new byte[8];

                    PasswordDeriveBytes passwordDerivation = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);

                    encryptionProvider.Key = passwordDerivation.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

                    // Invalid Base64 throws here, and the catch then returns the text with the
                    // marker already removed.
                    byte[] messageBytes = System.Convert.FromBase64String(encryptedBase64);

                    using (MemoryStream memoryStream = new MemoryStream(encryptedBase64.Length))
                    {
                        cryptoStream = new CryptoStream(memoryStream, encryptionProvider.CreateDecryptor(), CryptoStreamMode.Write);

                        cryptoStream.Write(messageBytes, 0, messageBytes.Length);
                        // As in EncryptMessage, the final block must be flushed so the padding is
                        // checked and removed before the bytes are read.
                        cryptoStream.FlushFinalBlock();

                        byte[] plainMessageBytes = new byte[memoryStream.Length];

                        memoryStream.Position = 0;

                        memoryStream.Read(plainMessageBytes, 0, (int)memoryStream.Length);

                        decryptionResult = System.Text.UTF8Encoding.UTF8.GetString(plainMessageBytes);
                    }

                }
                else
                {
                    if (encryptedBase64 == ENCRYPTION_DENOTER)
                    {
                        decryptionResult = string.Empty;
                    }
                    else
                    {
                        // Unmarked text is treated as never encrypted and passed through
                        // unchanged.
                        decryptionResult = encryptedBase64;
                    }
                }
            }
            catch
            {
                decryptionResult = encryptedBase64;
            }
            finally
            {
                if (cryptoStream != null)
                    cryptoStream.Close();
            }

            return decryptionResult;
        }
    }
}
