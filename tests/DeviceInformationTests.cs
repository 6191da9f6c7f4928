/*
 * Provides a simulated device for the library's WMI queries and tests what DeviceInformation and
 * Constants derive from it. TestDevice.Use writes a JSON file of WMI namespaces, classes and
 * instances and points WMI_DEVICE_FILE at it. It then clears DeviceInformation's private static
 * fields by reflection, so values cached for an earlier device are read again from the new file.
 * Each DeviceInformationTests test gets the default device through the constructor, and theories
 * call Use again with one property changed. The tests cover identity, platform from the hardware
 * ID, the do-not-call-home and region checks, and the disable policy read from the registry.
 */
using System;
using System.IO;
using System.Reflection;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// A device file for the WMI stand-in (stubs/wmi, WMI_DEVICE_FILE) describing one device, and a
    /// fresh start of DeviceInformation's per-process caches.
    /// </summary>
    internal static class TestDevice
    {
        /// <summary>
        /// There is one fixed path in the temp folder, and each Use overwrites the device written
        /// by the previous call.
        /// </summary>
        public static readonly string File = Path.Combine(Path.GetTempPath(), "ixvevo-test-device.json");

        /// <summary>
        /// The defaults describe the device that the identity test checks, including a DEV_0003
        /// hardware ID that gives the Commercial platform. Each parameter overrides one WMI
        /// property.
        /// </summary>
        public static void Use(string product = "880D", string buildId = "21WWSTANDIN#SABD#DABD", string bornOn = "2021.03.15",
            string featureByte = "3X47676J6S6b7K7R7T7W.Gf", string hardwareId = @"ACPI\VEN_IXV&DEV_0003", string serial = "5CD2450TST")
        {
            // Class wraps instances in the instances array that each class entry uses; Setting
            // builds the Name/Value pair used for BIOS settings and strings.
            JObject Class(params JObject[] instances) => new JObject { ["instances"] = new JArray(instances) };
            JObject Setting(string name, string value) => new JObject { ["Name"] = name, ["Value"] = value };
            // Keys are WMI namespaces and then class names. The hardware ID array puts the chosen
            // ID before a fixed second one, which the platform theory relies on.
            var device = new JObject
            {
                [@"root\cimv2"] = new JObject
                {
                    ["Win32_BIOS"] = Class(new JObject { ["SerialNumber"] = serial }),
                    ["Win32_ComputerSystem"] = Class(new JObject { ["Manufacturer"] = "IXVEVO", ["Model"] = "IXVEVO Test Notebook", ["SystemSKUNumber"] = "3C6Q1EA#ABD" }),
                    ["Win32_BaseBoard"] = Class(new JObject { ["Product"] = product }),
                    ["Win32_PNPEntity"] = Class(new JObject { ["Name"] = "IXVEVO Application Enabling Services", ["HardwareID"] = new JArray(hardwareId, "*IXV0001") }),
                },
                [@"root\IXVEVO\InstrumentedBIOS"] = new JObject
                {
                    ["HP_BIOSSetting"] = Class(Setting("Feature Byte", featureByte)),
                    ["HP_BIOSString"] = Class(Setting("Build ID", buildId), Setting("Born On Date", bornOn)),
                },
            };
            System.IO.File.WriteAllText(File, device.ToString());
            Environment.SetEnvironmentVariable("WMI_DEVICE_FILE", File);
            // Clearing every non-public static field forces DeviceInformation to query the new
            // file instead of returning values cached for the previous device.
            foreach (FieldInfo field in typeof(DeviceInformation).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Const and readonly strings are skipped because their values cannot or should not
                // be replaced; the remaining string caches are set to empty.
                if (field.FieldType == typeof(string) && !field.IsLiteral && !field.IsInitOnly)
                {
                    field.SetValue(null, string.Empty);
                }
                else if (field.FieldType == typeof(DateTime))
                {
                    field.SetValue(null, DateTime.MinValue);
                }
                else if (field.FieldType == typeof(string[]) || field.FieldType == typeof(SmartHealth.HPSerialYearWeekDate))
                {
                    // Array and serial-date caches become null; static fields of any other type
                    // keep their current values.
                    field.SetValue(null, null);
                }
            }
        }
    }

    /// <summary>
    /// What the service reads about the device (WMI stand-in's device file) and the checks its
    /// start makes.
    /// </summary>
    public class DeviceInformationTests : IDisposable
    {
        private const string ServicesScanPolicy = @"SOFTWARE\Policies\IXVEVO\IXVEVO Services Scan";

        public DeviceInformationTests() => TestDevice.Use();

        /// <summary>
        /// Removing the policy key makes the disable check start from "no policy" in the next test.
        /// </summary>
        public void Dispose() => Registry.LocalMachine.DeleteSubKeyTree(ServicesScanPolicy, false);

        [Fact]
        public void DeviceIdentityComesFromTheDeviceFile()
        {
            Assert.Equal("5CD2450TST", DeviceInformation.GetSerialNumber());
            Assert.Equal("IXVEVO", DeviceInformation.GetManufacturer());
            Assert.Equal("IXVEVO Test Notebook", DeviceInformation.GetModel());
            Assert.Equal("3C6Q1EA#ABD", DeviceInformation.GetSKU());
            Assert.Equal("880D", DeviceInformation.GetProduct());
            Assert.Equal("21WWSTANDIN#SABD#DABD", DeviceInformation.GetBuildId());
            // The born-on string "2021.03.15" is read as year, month and day.
            Assert.Equal(new DateTime(2021, 3, 15), DeviceInformation.BornOnDate);
            // Serial "5CD2450...": year digit 2 and week 45 give 2022, month 12, day 7.
            Assert.Equal(new DateTime(2022, 12, 7), DeviceInformation.ManufacturedDate.ToUniversalTime());
            // The default hardware ID ending in DEV_0003 gives Commercial, alongside the other
            // rows in the platform theory below.
            Assert.Equal(SupportedPlatformTypes.Commercial, Constants.SmartHealthTargetPlatform);
        }

        /// <summary>
        /// Only the hardware ID changes between rows; an ID from another vendor prefix gives
        /// Undefined even with a device number that maps to Consumer.
        /// </summary>
        [Theory]
        [InlineData(@"ACPI\VEN_IXV&DEV_0001", SupportedPlatformTypes.Consumer)]
        [InlineData(@"ACPI\VEN_IXV&DEV_0002", SupportedPlatformTypes.Subscription)]
        [InlineData(@"ACPI\VEN_OTHER&DEV_0001", SupportedPlatformTypes.Undefined)]
        public void PlatformComesFromTheFirstHardwareId(string hardwareId, SupportedPlatformTypes platform)
        {
            TestDevice.Use(hardwareId: hardwareId);
            Assert.Equal(platform, Constants.SmartHealthTargetPlatform);
        }

        [Theory]
        [InlineData("3X47676J6S6b7K7R7T7W.Gf", false)]
        [InlineData("3X47ry76J6S6b.Gf", true)]
        [InlineData("3X4ry76J6S6b.Gf", false)]
        public void DoNotCallHomeIsAFeatureBytePair(string featureByte, bool enabled)
        {
            TestDevice.Use(featureByte: featureByte);
            Assert.Equal(enabled, DeviceInformation.CheckIfDNCHIsEnabled());
        }

        /// <summary>
        /// Only the build ID changes between rows; an empty ID reports "not disallowed" rather than
        /// failing.
        /// </summary>
        [Theory]
        [InlineData("21WWSTANDIN#SABD#DAB2", true)]
        [InlineData("21WWSTANDIN#SABD#DABD", false)]
        [InlineData("21WWSTANDIN#SABD#AB", false)]
        [InlineData("", false)]
        public void RegionIsDisallowedByTheBuildIdSuffix(string buildId, bool disallowed)
        {
            TestDevice.Use(buildId: buildId);
            Assert.Equal(disallowed, DeviceInformation.CheckIfRegionIsDisallowed());
        }

        [Fact]
        public void DisablePolicyIsReadFromTheServicesScanPolicy()
        {
            // With no policy key the check returns 0; after a DWORD of 2 is written, it returns 2
            // unchanged.
            Assert.Equal(0, DeviceInformation.CheckDisablePolicy());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesScanPolicy))
            {
                key.SetValue("ServicesScanControl", 2, RegistryValueKind.DWord);
            }
            Assert.Equal(2, DeviceInformation.CheckDisablePolicy());
        }
    }
}
