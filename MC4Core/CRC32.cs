namespace MC4Core
{
    /// <summary>
    /// The reflected CRC-32 (polynomial 0xEDB88320): the register starts from the seed and is
    /// complemented at the end, so "123456789" with seed 0xFFFFFFFF gives 0xCBF43926.
    /// </summary>
    public static class CRC32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                table[i] = crc;
            }
            return table;
        }

        public static uint CalcCRC(byte[] data, int length, uint seed)
        {
            uint crc = seed;
            for (int i = 0; i < length; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }
    }
}
