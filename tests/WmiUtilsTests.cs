using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace IXVEVO.Tests
{
    public class WmiUtilsTests
    {
        // Waits on the WMI stand-in (stubs/wmi) and its device file. Set to null once it lands.

        [Fact]
        public void AnswersFromTheDeviceFile()
        {
            Assert.False(string.IsNullOrEmpty(WmiUtils.GetSingleWmiValue<string>("Win32_ComputerSystem", "Manufacturer")));
        }

        [Fact]
        public void UnknownClassIsNotFound()
        {
            var e = Assert.Throws<ArgumentException>(() => WmiUtils.GetSingleWmiValue<string>("Win32_NoSuchClass", "Name"));
            Assert.Equal("Management path 'Win32_NoSuchClass' not found!", e.Message);
        }
    }
}
