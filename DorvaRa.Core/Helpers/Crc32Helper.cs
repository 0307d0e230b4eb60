/*
 * Computes the CRC-32 of a byte array from a 256-entry table that is built once, when the class is
 * first used. Each table entry is one byte value shifted through eight reflected polynomial steps.
 */
using System;

namespace DorvaRa.Core.Helpers
{
    /// <summary>
    /// The standard CRC-32 (reflected polynomial 0xEDB88320), as used by zip and Ethernet.
    /// </summary>
    public static class Crc32Helper
    {
        private static readonly UInt32[] table = CreateTable();

        private static UInt32[] CreateTable()
        {
            var result = new UInt32[256];
            for (UInt32 n = 0; n < 256; n++)
            {
                UInt32 c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                result[n] = c;
            }

            return result;
        }

        public static UInt32 Calc(byte[] data)
        {
            // The register starts at all ones and is inverted at the end, so leading zero bytes
            // still change the result and an empty array gives 0.
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in data)
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);

            return crc ^ 0xFFFFFFFF;
        }
    }
}
