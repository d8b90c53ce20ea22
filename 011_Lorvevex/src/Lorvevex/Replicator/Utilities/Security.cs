using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// No access modifier, so the class is internal to this assembly.
    /// </summary>
    class Security
    {
        //***********************************
        // Encryption/decryption routines, and supporting information
        //***********************************

        // To derive encryption key, we employ this passphrase (min length of 8 chars)

        private const string EncryptionPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Prefix that marks a stored value as encrypted. DecryptMessage strips it and returns
        /// strings without it unchanged.
        /// </summary>
        private const string ENCRYPTION_DENOTER = "ENC:";

        // Encrypt the supplied string by deriving an encryption key from the passphrase
        public static string EncryptMessage(string plainMessage)
        {
            string rtnValue = string.Empty;
            CryptoStream cs = null;
            try
            {
                //if the string wasnt empty and wasnt already encrypted
                if (!string.IsNullOrEmpty(plainMessage) && !plainMessage.StartsWith(ENCRYPTION_DENOTER))
                {
                    // call the api for encrypting the information
                    // Also perform Base64 encoding after it's encrypted 
                    // (make it universal in terms of ASCII and so forth)
                    TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                    // 8 bytes matches the TripleDES block size. DecryptMessage must use the same
                    // IV.
                    tdes.IV = new byte[8];

                    PasswordDeriveBytes pdb = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);

                    // 128 bits gives a 16-byte key. This derivation must stay identical in
                    // DecryptMessage, or stored values no longer decrypt and come back as the
                    // input.
                    tdes.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                    // Length times two is only the initial capacity. The stream grows as needed.
                    using (MemoryStream memStreamEncryptedData = new MemoryStream(plainMessage.Length * 2))
                    {
                        cs = new CryptoStream(memStreamEncryptedData, tdes.CreateEncryptor(), CryptoStreamMode.Write);
                        byte[] contentNeedingEncryption = System.Text.Encoding.UTF8.GetBytes(plainMessage);
                        cs.Write(contentNeedingEncryption, 0, contentNeedingEncryption.Length);
                        // Writes the last padded block. Without it the output is cut short. With
                        // the default PKCS7 padding, 5 UTF-8 bytes become 8 cipher bytes and then
                        // 12 Base64 characters.
                        cs.FlushFinalBlock();

                        byte[] byteData = new byte[memStreamEncryptedData.Length];
                        memStreamEncryptedData.Position = 0;
                        memStreamEncryptedData.Read(byteData, 0, (int)memStreamEncryptedData.Length);
                        rtnValue = Convert.ToBase64String(byteData);
                    }
                }
                else
                {
                    rtnValue = plainMessage;
                }
            }
            catch
            { //shouldnt be able to fail, but if it does, well just return the original value
                rtnValue = plainMessage;
            }
            finally
            {
                if (cs != null)
                {
                    cs.Close();
                }
            }
            // Null or empty input gives just "ENC:". DecryptMessage maps that back to an empty
            // string.
            return ENCRYPTION_DENOTER + rtnValue;
        }



        internal static string DecryptMessage(string encryptedBase64)
        {
            string rtnValue = string.Empty;
            CryptoStream cs = null;
            try
            {
                // Length greater than 4 means the prefix alone skips decryption and goes to the
                // else branch.
                if (encryptedBase64.StartsWith(ENCRYPTION_DENOTER) && encryptedBase64 != null && encryptedBase64.Length > 4)
                {
                    // The reassignment means a later failure returns the string without the
                    // prefix.
                    encryptedBase64 = encryptedBase64.Replace(ENCRYPTION_DENOTER, "");

                    // Call the api for decrypting the information
                    TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                    tdes.IV = new byte[8];

                    PasswordDeriveBytes pdb = new PasswordDeriveBytes(EncryptionPassword, new byte[0]);

                    // the result of CryptDeriveKey is the default key length (128), divided by 8 which results in 16
                    tdes.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                    byte[] encryptedData = Convert.FromBase64String(encryptedBase64);
                    // Capacity is only a starting size. The plaintext is never longer than the
                    // Base64 text.
                    using (MemoryStream memStreamDecryptedResult = new MemoryStream(encryptedBase64.Length))
                    {
                        cs = new CryptoStream(memStreamDecryptedResult, tdes.CreateDecryptor(), CryptoStreamMode.Write);
                        cs.Write(encryptedData, 0, encryptedData.Length);
                        cs.FlushFinalBlock();

                        //convert our decrypted bytes into a string for rtn
                        byte[] byteData = new byte[memStreamDecryptedResult.Length];
                        memStreamDecryptedResult.Position = 0;
                        memStreamDecryptedResult.Read(byteData, 0, (int)memStreamDecryptedResult.Length);
                        rtnValue = System.Text.Encoding.UTF8.GetString(byteData);
                    }
                }
                else
                {
                    // Bare "ENC:" decodes to empty, matching what EncryptMessage produces for
                    // empty input.
                    if (encryptedBase64 == ENCRYPTION_DENOTER)
                        rtnValue = string.Empty;
                    else
                        rtnValue = encryptedBase64;
                }
            }
            catch
            {
                //an error here, we dont care what it was, since we support back
                //level versions and places where the string isnt encrypted
                //HENCE CATCH AND RTN DEFAULT VALUE
                rtnValue = encryptedBase64;

            }
            finally
            {
                if (cs != null)
                {
                    cs.Close();
                }

            }
            return rtnValue;
        }

        //***********************************
        // END Encryption/decryption routines, and supporting information
        //***********************************
    }
}
