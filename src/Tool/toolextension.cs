using System;

namespace Tool
{
    public static class toolextension
    {
        /// <summary>
        /// Convert the string to a byte array
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] HexToByte(this string hexString)
        {
            // An odd length makes the last Substring throw, and non-hex characters throw
            // FormatException; letters of either case are accepted.
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length; i = i + 2)
                returnBytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            return returnBytes;
        }

        /// <summary>
        /// Convert the byte array to a string.
        /// </summary>
        /// <param name="Bdata"></param>
        /// <returns></returns>
        public static string ByteToHex(this byte[] Bdata)
        {
            // Two uppercase digits per byte, e.g. {0x0A, 0xFF} becomes "0AFF".
            return BitConverter.ToString(Bdata).Replace("-", "");
        }
    }
}
