using System;
using Microsoft.SharePoint.Administration;

namespace util
{
    class ByteUnits
    {
        public static double ConvertBytesToMB(long bytes)
        {
            double uiMBResult = bytes / 1024d/1024d;
            // Banker's rounding: an exact tie at the third decimal goes to the even last digit.
            return Math.Round(uiMBResult, 2, MidpointRounding.ToEven);
        }
        
       public static double ConvertBytesToKB(long bytes)
        {
            double uiKBResult = bytes / 1024d;
            return Math.Round(uiKBResult, 2, MidpointRounding.ToEven);
        }
    }
}
