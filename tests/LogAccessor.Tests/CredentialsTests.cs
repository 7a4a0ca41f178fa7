/*
 * Checks that EncryptDecrypt.NewDecryptStr reverses KeyHelper.encrypt under both ciphertext
 * titles, passes plain text through, and returns a malformed ciphertext unchanged. Before any
 * crypto object is made, two keys are written under the local machine registry, each protected
 * with machine-scope DPAPI and hex-encoded. The finally block deletes the whole tree under
 * SOFTWARE that holds them, including any keys that were there before the test.
 */
using System.Security.Cryptography;
using System.Text;
using AlmeZo.OfficeScan.Utilities.WebUtilities;
using Microsoft.Win32;
using Tool;
using Xunit;

namespace LogAccessor.Tests
{
    public class CredentialsTests
    {
        private const string DataKey = "SOFTWARE\\AlmeZo\\OfficeScan\\service\\Information\\data";

        /// <summary>
        /// Encoding.Default gives the key's bytes, and no extra entropy is passed, so any process
        /// on this machine can unprotect the value.
        /// </summary>
        private static string Protect(string key)
        {
            return ProtectedData.Protect(Encoding.Default.GetBytes(key), null, DataProtectionScope.LocalMachine).ByteToHex();
        }

        [Fact]
        public void NewDecryptStrDecryptsBothTitlesAndLeavesPlainAndMalformedText()
        {
            using (RegistryKey data = Registry.LocalMachine.CreateSubKey(DataKey))
            {
                data.SetValue("skos", Protect("0123456789abcdef0123456789abcdefFEDCBA9876543210"));
                data.SetValue("skos_s", Protect("ZYXWVUTSRQPONMLKJIHGFEDCBAzyxwvutsrqponmlkjihgfe"));
            }
            try
            {
                string ng = "sa", ngs = "p@ssw0rd";
                KeyHelper keyHelper = new KeyHelper();
                keyHelper.encrypt(ref ng);
                // After this call the second encrypt is expected to carry the CRYPT_TITLE_NG_S
                // title instead of CRYPT_TITLE_NG.
                keyHelper.set_use_skos_s(true);
                keyHelper.encrypt(ref ngs);
                Assert.StartsWith(KeyHelper.CRYPT_TITLE_NG, ng);
                Assert.StartsWith(KeyHelper.CRYPT_TITLE_NG_S, ngs);

                EncryptDecrypt encryptDecrypt = new EncryptDecrypt();
                Assert.Equal("sa", encryptDecrypt.NewDecryptStr(ng));
                Assert.Equal("p@ssw0rd", encryptDecrypt.NewDecryptStr(ngs));
                Assert.Equal("plain", encryptDecrypt.NewDecryptStr("plain"));
                // a malformed ciphertext comes back as it was, not cut
                Assert.Equal(KeyHelper.CRYPT_TITLE_NG + "0123456789" + "06", encryptDecrypt.NewDecryptStr(KeyHelper.CRYPT_TITLE_NG + "0123456789" + "06"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\AlmeZo");
            }
        }
    }
}
