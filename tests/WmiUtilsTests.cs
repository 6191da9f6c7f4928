/*
 * Checks that WmiUtils.GetSingleWmiValue reads a string property of a known class, and rejects an
 * unknown class with an ArgumentException.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace IXVEVO.Tests
{
    public class WmiUtilsTests
    {
        [Fact]
        public void AnswersFromTheDeviceFile()
        {
            // The stand-in's default device file.
            Assert.Equal("IXVEVO", WmiUtils.GetSingleWmiValue<string>("Win32_ComputerSystem", "Manufacturer"));
        }

        [Fact]
        public void UnknownClassIsNotFound()
        {
            var e = Assert.Throws<ArgumentException>(() => WmiUtils.GetSingleWmiValue<string>("Win32_NoSuchClass", "Name"));
            // The whole message must match exactly, so any wording change in WmiUtils fails this
            // test.
            Assert.Equal("Management path 'Win32_NoSuchClass' not found!", e.Message);
        }
    }
}
