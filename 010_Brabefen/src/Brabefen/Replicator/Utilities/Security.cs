/*
 * Encrypts and decrypts short strings, such as stored passwords, with Triple DES under a key
 * derived from a built-in password. Encrypted text is Base64 with an "ENC:" tag in front.
 * DecryptMessage uses that tag to tell encrypted values from plain ones. On failure, both methods
 * pass the text through rather than throw.
 */
using System;
using System.Security.Principal;
using System.IO;
using Lorvevex.Replicator.Utilities;
using System.Text;
using System.Security.Cryptography;

namespace Brabefen.Replicator.Utilities
{
    internal class Security
    {
        private const string EncryptionPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";
        private const string ENCRYPTION_DENOTER = "ENC:";

        public Security() { }

        public static string EncryptMessage(string plainMessage)
        {
            string s = string.Empty;
            CryptoStream cs = null;
            try
            {
                // Null, empty or already tagged input skips encryption, but the tag is still added
                // below. Null or empty input therefore returns just "ENC:", which DecryptMessage
                // turns back into an empty string.
                if (!string.IsNullOrEmpty(plainMessage) && !plainMessage.StartsWith(ENCRYPTION_DENOTER))
                {
                    TripleDESCryptoServiceProvider desProvider = new TripleDESCryptoServiceProvider();
                    desProvider.IV = new byte[8];
                    PasswordDeriveBytes deriveByte = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);
                    // The key and IV must be derived identically in both methods. A change here
                    // has to be mirrored in DecryptMessage, or values stored earlier stop
                    // decrypting.
                    desProvider.Key = deriveByte.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                    using (MemoryStream ms = new MemoryStream(plainMessage.Length * 2))
                    {
                        cs = new CryptoStream(ms, desProvider.CreateEncryptor(), CryptoStreamMode.Write);
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plainMessage);
                        cs.Write(plainBytes, 0, plainBytes.Length);
                        // Flushes the padded final block, so the stream holds the whole ciphertext
                        // before it is read back.
                        cs.FlushFinalBlock();
                        byte[] encBytes = new byte[ms.Length];
                        ms.Position = 0;
                        ms.Read(encBytes, 0, (int)ms.Length);
                        s = Convert.ToBase64String(encBytes);
                    }
                }
                else
                    s = plainMessage;
            }
            catch
            {
                // On any failure the plain text is kept and tagged, giving "ENC:" plus the plain
                // text. When that text is not valid Base64, DecryptMessage fails to decode it and
                // returns it with the tag removed.
                s = plainMessage;
            }
            finally
            {
                if (cs != null)
                    cs.Close();
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(ENCRYPTION_DENOTER);
            sb.Append(s);
            return sb.ToString();
        }

        internal static string DecryptMessage(string encryptedBase64)
        {
            string s = string.Empty;
            CryptoStream cs=null;
            try
            {
                // Only tagged text longer than the tag is decrypted. Null input throws on the
                // first check and comes back as null from the catch.
                if (encryptedBase64.StartsWith(ENCRYPTION_DENOTER) && encryptedBase64 != null && encryptedBase64.Length > 4)
                {
                    //strip out the encryption tag.
                    encryptedBase64 = encryptedBase64.Replace(ENCRYPTION_DENOTER, string.Empty);
                    TripleDESCryptoServiceProvider desProvider = new TripleDESCryptoServiceProvider();
                    desProvider.IV = new byte[8];
                    PasswordDeriveBytes deriveByte = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);
                    desProvider.Key = deriveByte.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                    byte[] tmpBytes = Convert.FromBase64String(encryptedBase64);
                    using (MemoryStream ms = new MemoryStream(encryptedBase64.Length))
                    {
                        cs = new CryptoStream(ms, desProvider.CreateDecryptor(), CryptoStreamMode.Write);
                        cs.Write(tmpBytes, 0, tmpBytes.Length);
                        cs.FlushFinalBlock();
                        byte[] decBytes = new byte[ms.Length];
                        ms.Position = 0;
                        ms.Read(decBytes, 0, (int)ms.Length);
                        s = Encoding.UTF8.GetString(decBytes);
                    }
                }
                else if (encryptedBase64 == ENCRYPTION_DENOTER)
                {
                    s = string.Empty;
                }
                else
                    s = encryptedBase64;
            }
            catch
            {
                // The tag has already been stripped by this point, so a Base64 or decryption
                // failure returns the text without its tag, not the original input.
                s = encryptedBase64;
            }
            finally
            {
                if (cs != null)
                    cs.Close();
            }
            return s;
        }
    }
}
