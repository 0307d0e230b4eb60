/*
 * Converts a DateTime to whole Unix seconds. Local or Unspecified values are first converted from
 * local time to UTC, and any fraction of a second is truncated.
 */
using System;

namespace DorvaRa.Core.Extensions
{
    public static class DateTimeExtensions
    {        
        public static uint ToUnixTimestamp(this DateTime value)
        {
            var unixTimeStamp = (value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            return (uint)unixTimeStamp;
        }
    }
}
