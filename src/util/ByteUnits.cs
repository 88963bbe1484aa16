/*
 * Converts byte counts to 1024-based kilobytes or megabytes, rounded to two decimals with banker's
 * rounding.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace util
{
    class ByteUnits
    {
        public static double ConvertBytesToMB(long bytes)
        {
            // Example: 1572864 bytes gives 1.5.
            return Math.Round(bytes / 1024d/1024d, 2, MidpointRounding.ToEven);
        }
        
       public static double ConvertBytesToKB(long bytes)
        {
            return Math.Round(bytes / 1024d, 2, MidpointRounding.ToEven);
        }
    }
}
