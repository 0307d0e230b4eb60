/*
 * Validates a buffer laid out as a 4-byte length, then a 4-byte CRC, then the payload. The length
 * must equal the payload size and the CRC must match Crc32Helper over the payload; an empty
 * payload fails.
 */
using System;
using System.Linq;

namespace DorvaRa.Core.Helpers
{
    public static class DownloadFileHelper
    {
        public static bool Check(byte[] data)
        {
            if (data == null || data.Length <= (4 + 4))
                return false;

            int offset = 0;
            UInt32 length = BitConverter.ToUInt32(data, offset);
            offset += 4;

            if (data.Length != length + (4 + 4))
                return false;

            UInt32 crc = BitConverter.ToUInt32(data, offset);
            offset += 4;

            if (crc != Crc32Helper.Calc(data.Skip(4 + 4).ToArray()))
                return false;

            return true;
        }
    }
}
