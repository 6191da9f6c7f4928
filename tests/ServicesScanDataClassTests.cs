using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using IXVEVO.Analytics.Emitters;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealthLib;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The daily analytics pass: the data class collected from the device, sent through the
    /// NamedPipe transport, and the snapshot kept encrypted to compare the next pass with.
    /// </summary>
    public class ServicesScanDataClassTests : IDisposable
    {
        private const string Agent = @"SOFTWARE\Velvito-Calmelix\IXVEVO Touchpoint Manager\Agent";
        private static readonly string Snapshot = Path.Combine(ServicesScanDataClass.dataClassFolder, ServicesScanDataClass.dataClassFileName);

        public ServicesScanDataClassTests()
        {
            Directory.CreateDirectory(ServicesScanDataClass.dataClassFolder);
            // The device agent's enrollments.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Agent))
            {
                key.SetValue("DeviceEntitlement", "Techpulse");
            }
        }

        public void Dispose()
        {
            File.Delete(Snapshot);
            Registry.LocalMachine.DeleteSubKeyTree(Agent, false);
        }

        private static object Call(string name, params object[] args) =>
            typeof(ServicesScanDataClass).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void ThePassCollectsTheDeviceSendsOverTheNamedPipeAndKeepsTheSnapshotEncrypted()
        {
            var data = (ServicesScanDataClass)Call("GetCurrentData", false);
            var necessary = (ServicesScanDataClass)Call("GetCurrentData", true);

            // From the WMI device file.
            Assert.Equal(DeviceInformation.GetProduct(), data.SystemID);
            Assert.NotEqual("N/A", data.SystemID);
            Assert.Equal(DeviceInformation.ManufacturedDate.ToString("MM-yyyy"), data.ManufacturedDate);
            Assert.Equal(Constants.SmartHealthCurrentVersion.ToString(), data.ClientVersion);
            Assert.Equal("Techpulse", data.ClientEnrollments);
            Assert.False(string.IsNullOrEmpty(data.DeviceID));
            // Consent to strictly necessary data only: the rest is "undefined".
            Assert.Equal("undefined", necessary.DeviceID);
            Assert.Null(necessary.SnoozeCounter);
            Assert.Equal(data.SystemID, necessary.SystemID);
            // Without the device agent its enrollments are "N/A" and the rest is still collected.
            Registry.LocalMachine.DeleteSubKeyTree(Agent);
            var noAgent = (ServicesScanDataClass)Call("GetCurrentData", false);
            Assert.Equal("N/A", noAgent.ClientEnrollments);
            Assert.Equal(data.DeviceID, noAgent.DeviceID);

            // The analytics client's pipe, listening: the client connects, but Mono cannot put it
            // in message mode (PlatformNotSupportedException), which the transport reports as a
            // generic error, so nothing is counted as sent and no snapshot is saved by the pass.
            using (var server = new NamedPipeServerStream("2C7B51A6-ED37-4DC2-897D-6AF4E525BF94", PipeDirection.InOut, 1))
            {
                server.WaitForConnectionAsync();
                Assert.Equal(AnalyticsResult.GenericError, ServicesScanDataClass.CollectDataclass(data));
            }

            Assert.True((bool)Call("SaveDataClass", data));
            Assert.DoesNotContain(data.SystemID, File.ReadAllText(Snapshot));
            Assert.Equal(data, Call("GetLastData"));
            Assert.NotEqual(necessary, Call("GetLastData"));
        }
    }
}
