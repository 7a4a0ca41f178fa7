/*
 * AES-encrypts and decrypts setting strings with a 48-character key that is read from the 32-bit
 * LocalMachine registry view and unwrapped with DPAPI machine scope. KeyHelper reads the key again
 * on every encrypt or decrypt call. The first 32 characters become the AES key and the last 16 the
 * IV. set_use_skos_s must be called first, because it picks both the registry value and the title
 * prefix. Encrypted text is the title, then uppercase hex ciphertext, then two digits. Any failure
 * is logged and leaves the caller's string unchanged.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using libLogClient4Net;
using Tool;

namespace AlmeZo.OfficeScan.Utilities.WebUtilities
{
    /// <summary>
    /// Holds the key mode and the last key read; each EncryptDecrypt call creates a fresh instance.
    /// </summary>
    internal class KeyHelper
    {
        /// <summary>
        /// Title prefixes for encrypted text; decrypt compares the first Length characters exactly,
        /// so neither title matches text written with the other.
        /// </summary>
        protected internal static readonly string CRYPT_TITLE_NG = "!CRYPTNG!";
        protected internal static readonly string CRYPT_TITLE_NG_S = "!CRYPTNGS!";
        private static readonly string REG_DataInfo = "SOFTWARE\\\\AlmeZo\\\\OfficeScan\\\\service\\\\Information\\\\data";
        private static readonly string REG_SKOS = "skos";
        private static readonly string REG_SKOS_S = "skos_s";

        /// <summary>
        /// Filled by getPerServerKey; stays empty on a fresh instance when the registry subkey is
        /// missing.
        /// </summary>
        private string perserverkey = String.Empty;
        private int aes_block_size = 16;
        /// <summary>
        /// 48 = 32 key characters + 16 IV characters; with single-byte characters this yields a
        /// 32-byte AES-256 key and a 16-byte IV.
        /// </summary>
        private int perserverkey_size = 48;
        private bool use_skos_s = false;
        /// <summary>
        /// Returns the cached field after a read, or the previous value when the subkey is absent;
        /// any exception returns empty, which fails the callers' length check.
        /// </summary>
        private string getPerServerKey()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (Microsoft.Win32.RegistryKey dataKey = root.OpenSubKey(REG_DataInfo))
                {
                    if (dataKey != null)
                    {
                        string hexStr;

                        if (use_skos_s)
                        {
                            hexStr = dataKey.GetValue(REG_SKOS_S).ToString();
                        }
                        else
                        {
                            hexStr = dataKey.GetValue(REG_SKOS).ToString();
                        }

                        // The registry value holds the DPAPI blob as hex text; LocalMachine scope
                        // lets any account on the same machine unprotect it.
                        byte[] decryptedKeyBytes = ProtectedData.Unprotect(hexStr.HexToByte(), null, DataProtectionScope.LocalMachine);
                        perserverkey = Encoding.Default.GetString(decryptedKeyBytes);
                    }
                    else
                    {
                        OfcDbg.DLOGEX(OfcDbg.MODE_DBGERR, debug.strLogTag, "no perserverkey");
                    }
                }
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(OfcDbg.MODE_DBGERR, debug.strLogTag, "get regkey error:{0}", ex.ToString());
                return String.Empty;
            }

            return perserverkey;
        }

        public void encrypt(ref string targetstring)
        {
            try
            {
                using (AesCryptoServiceProvider aesProvider = new System.Security.Cryptography.AesCryptoServiceProvider())
                {
                    // A missing or wrong-length key returns early, leaving targetstring as it was.
                    if (getPerServerKey().Length != perserverkey_size)
                    {
                        return;
                    }

                    byte[] keyBytes = Encoding.UTF8.GetBytes(perserverkey.Substring(0, 32));
                    byte[] ivBytes = Encoding.UTF8.GetBytes(perserverkey.Substring(32));

                    aesProvider.Key = keyBytes;
                    aesProvider.IV = ivBytes;
                    aesProvider.Padding = PaddingMode.PKCS7;
                    byte[] encryptStrBytes = Encoding.UTF8.GetBytes(targetstring); //input to be encrypted
                    // Ranges 1 to 16: a 20-character input gives 16 - 4 = 12, and a 16-character
                    // input gives 16 rather than 0.
                    int paddingVal = (aes_block_size - (targetstring.Length % aes_block_size));
                    // Splits the value into tens and units, so 12 becomes "12" and 5 becomes "05";
                    // it is always two characters.
                    string paddingStr = (paddingVal / 10).ToString() + (paddingVal % 10).ToString(); //last two digit of cipher text
                    
                    using (ICryptoTransform encryptContext = aesProvider.CreateEncryptor())
                    {
                        // Uses the provider's default CBC mode with PKCS7, so the ciphertext is a
                        // whole number of 16-byte blocks.
                        byte[] encryptedBytes = encryptContext.TransformFinalBlock(encryptStrBytes, 0, encryptStrBytes.Length);
                        
                        if (use_skos_s)
                        {
                            targetstring = CRYPT_TITLE_NG_S + encryptedBytes.ByteToHex() + paddingStr; //Convert to HEXString
                        }
                        else
                        {
                            targetstring = CRYPT_TITLE_NG + encryptedBytes.ByteToHex() + paddingStr; //Convert to HEXString
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(OfcDbg.MODE_DBGERR, debug.strLogTag, "encrypt error:{0}", ex.ToString());
            }

        }

        /// <summary>
        /// Reverses encrypt with the same key and mode; the prefix must match the title chosen by
        /// set_use_skos_s or the text is returned untouched.
        /// </summary>
        public void decrypt(ref string targetstring)
        {
            string title;
            int titlelength;
            
            if (use_skos_s)
            {
                title = CRYPT_TITLE_NG_S;
                titlelength = CRYPT_TITLE_NG_S.Length;
            }
            else
            {
                title = CRYPT_TITLE_NG;
                titlelength = CRYPT_TITLE_NG.Length;
            }

            try
            {
                using (AesCryptoServiceProvider aesProvider = new System.Security.Cryptography.AesCryptoServiceProvider())
                {
                    if (getPerServerKey().Length != perserverkey_size)
                    {
                        return;
                    }

                    byte[] keyBytes = Encoding.UTF8.GetBytes(perserverkey.Substring(0, 32));
                    byte[] ivBytes = Encoding.UTF8.GetBytes(perserverkey.Substring(32));

                    // Text shorter than the title makes Substring throw; the catch logs it and the
                    // text stays unchanged.
                    if (targetstring.Substring(0, titlelength) != title)
                    {
                        return;
                    }

                    string hexstring = targetstring.Substring(titlelength);
                    // Drops the two trailing padding digits without reading them; PKCS7 removes
                    // the real padding.
                    hexstring = hexstring.Substring(0, hexstring.Length - 2); //remove padding
                    

                    aesProvider.Key = keyBytes;
                    aesProvider.IV = ivBytes;
                    aesProvider.Mode = CipherMode.CBC;
                    aesProvider.Padding = PaddingMode.PKCS7;
                    byte[] decryptedData = hexstring.HexToByte();

                    using (ICryptoTransform decryptContext = aesProvider.CreateDecryptor())
                    {
                        byte[] decryptedBytes = decryptContext.TransformFinalBlock(decryptedData, 0, decryptedData.Length);
                        targetstring = Encoding.UTF8.GetString(decryptedBytes);
                    }

                }
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(OfcDbg.MODE_DBGERR, debug.strLogTag, "decrypt error:{0}", ex.ToString());

            }
        }

        /// <summary>
        /// Must be set before encrypt or decrypt, since both read the flag when they run.
        /// </summary>
        public void set_use_skos_s(bool value)
        {
            use_skos_s = value;
        }

    }

    /// <summary>
    /// Decrypts a setting written by KeyHelper.encrypt with either title; text without a title
    /// comes back unchanged.
    /// </summary>
    internal class EncryptDecrypt
    {
        /// <summary>
        /// A null text throws at StartsWith, which is not caught here; "!CRYPTNG!" text keeps the
        /// default skos value.
        /// </summary>
        public string NewDecryptStr(string text)
        {
            KeyHelper keyHelper = new KeyHelper();
            if (text.StartsWith(KeyHelper.CRYPT_TITLE_NG_S))
            {
                keyHelper.set_use_skos_s(true);
            }
            keyHelper.decrypt(ref text);
            return text;
        }
    }

}



namespace AlmeZo.OfficeScan.Utilities.WebUtilities
{
    /// <summary>
    /// Supplies the log tag used by every error log in KeyHelper.
    /// </summary>
    static class debug
    {
        public const string strLogTag = "-EncrptDecrypt-";
    }

}
