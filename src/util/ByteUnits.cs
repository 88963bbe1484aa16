using System;
using Microsoft.SharePoint.Administration;

namespace util
{
    class ByteUnits
    {
        public static double ConvertBytesToMB(long bytes)
        {
            // Division is in float, so large byte counts lose precision before rounding; 1572864
            // gives 1.5.
            double uiMBResult = bytes / 1024f/1024f;
            // Banker's rounding: an exact tie at the third decimal goes to the even last digit.
            return Math.Round(uiMBResult, 2, MidpointRounding.ToEven);
        }
        
       public static double ConvertBytesToKB(long bytes)
        {
            double uiKBResult = bytes / 1024f;
            return Math.Round(uiKBResult, 2, MidpointRounding.ToEven);
        }
    }
}
