/*
 * Checks both conversions on 1048581233 bytes, which are 1000.0049 MB and 1024005.1103 KB, coming
 * back to two decimals as 1000 and 1024005.11.
 */
using Xunit;

namespace SharePointReports.Tests
{
    public class ByteUnitsTests
    {
        [Fact]
        public void LargeCountsAreDividedInDouble()
        {
            Assert.Equal(1000, util.ByteUnits.ConvertBytesToMB(1048581233));
            Assert.Equal(1024005.11, util.ByteUnits.ConvertBytesToKB(1048581233));
        }
    }
}
