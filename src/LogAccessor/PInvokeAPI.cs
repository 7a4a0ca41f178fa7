/*
 * Exposes two kernel32 INI-file readers: one copies a string value into a caller-sized
 * StringBuilder, the other returns an integer, each falling back to a given default.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace LogAccessor
{
        public class PInvokeAPI
        {
            [DllImport("kernel32", EntryPoint = "GetPrivateProfileStringA",CharSet = CharSet.Ansi)]
            public static extern int GetPrivateProfileStringA
                (string section, string key, string def, StringBuilder retVal, int size, string filePath);
            [DllImport("kernel32", EntryPoint = "GetPrivateProfileIntA", CharSet = CharSet.Ansi)]
            public static extern int GetPrivateProfileIntA
                (string section, string key, int def , string filePath);        
        }
}
