/*
 * Byte-array helpers that reverse the byte order into a new array, write the bytes to a file, and
 * format them as hex text.
 */
using System.IO;

namespace MC4Device_Host.ExtensionMethods_Byte
{
    public static class ByteExtensions
    {
        public static byte[] Reversed(this byte[] ASource)
        {
            var result = new byte[ASource.Length];

            for (var i = 0; i < ASource.Length; i++)
            {
                // Byte i goes to the mirrored slot, so {1,2,3} becomes {3,2,1}. The source array
                // is left unchanged.
                result[ASource.Length - 1 - i] = ASource[i];
            }
            return result;
        }

        public static void WriteToFile(this byte[] aBytes, string aFilePath)
        {
            // FileMode.Create replaces any existing file at that path.
            using (var aFile = new FileStream(aFilePath, FileMode.Create))
            {
                aFile.Write(aBytes, 0, aBytes.Length);
                aFile.Close();
            }
        }

        public static string ToByteString(this byte[] aBytes)
        {
            string aResult = "";
            var aLen = System.Buffer.ByteLength(aBytes);
            for (var i = 0; i < aLen; i++)
            {
                // Each byte becomes two uppercase hex digits with one space between bytes, so
                // {0x0A,0xFF} gives "0A FF". An empty array gives an empty string.
                aResult += string.Format("{0:X2}", System.Buffer.GetByte(aBytes, i));

                if (i < aLen - 1)
                    aResult += " ";
            }
            return aResult;
        }
    }

}
