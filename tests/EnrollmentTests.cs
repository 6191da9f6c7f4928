/*
 * Tests reading the enrollment file's PIN and server URL, encrypting the file in place, and
 * mapping a server URL to a discovery base. Tests write the file directly at the path the manager
 * reads. Dispose deletes it so the next test starts without one.
 */
using System;
using System.IO;
using IXVEVO.SmartHealth.Enrollment;
using IXVEVO.SmartHealthLib;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The enrollment file (CPIN and server), plain or encrypted, and the discovery base its
    /// server names.
    /// </summary>
    public class EnrollmentTests : IDisposable
    {
        private const string Enrollment = "{\"enroll_config\":{\"agree_to_be_managed\":true,\"enrollment_type\":\"pin\",\"pin\":\"ABC123\",\"server\":\"https://eustagingms.fleetportal.example\"}}";

        public void Dispose() => File.Delete(EnrollmentManager.EnrollmentConfigFilePath);

        [Fact]
        public void EnrollmentFileIsReadPlainAndOnceEncrypted()
        {
            // With no file, the PIN read returns an empty string instead of throwing.
            Assert.Equal("", EnrollmentManager.GetCpinFromEnrollConfig());
            File.WriteAllText(EnrollmentManager.EnrollmentConfigFilePath, Enrollment);
            Assert.Equal("ABC123", EnrollmentManager.GetCpinFromEnrollConfig());
            Assert.Equal("https://eustagingms.fleetportal.example", EnrollmentManager.GetUrlFromEnrollConfig());

            // Encryption rewrites the same file: the PIN no longer appears in its text, yet both
            // getters still return the original values.
            Assert.True(EnrollmentManager.EncryptEnrollConfigFile());
            Assert.DoesNotContain("ABC123", File.ReadAllText(EnrollmentManager.EnrollmentConfigFilePath));
            Assert.Equal("ABC123", EnrollmentManager.GetCpinFromEnrollConfig());
            Assert.Equal("https://eustagingms.fleetportal.example", EnrollmentManager.GetUrlFromEnrollConfig());
        }

        /// <summary>
        /// Both staging host forms map to staging, and an unknown domain maps to an empty string
        /// instead of falling back to any base.
        /// </summary>
        [Theory]
        [InlineData("https://usdevms.fleetportal.example", "dev")]
        [InlineData("https://eustagingms.fleetportal.example", "staging")]
        [InlineData("https://eustaging.fleetportal.example", "staging")]
        [InlineData("https://eu.fleetportal.example", "production")]
        [InlineData("https://elsewhere.example", "")]
        public void DiscoveryBaseComesFromTheServerUrl(string server, string environment)
        {
            // Each row's expected base is taken from the class's constants by environment name, so
            // the test follows any change to those constants.
            string expected = environment == "dev" ? DeviceULRCheck.DEV_BASE_SERVER
                : environment == "staging" ? DeviceULRCheck.STAGING_BASE_SERVER
                : environment == "production" ? DeviceULRCheck.PRODUCTION_BASE_SERVER : "";
            Assert.Equal(expected, EnrollmentManager.GenerateDiscoveryEndpointFromUrl(server));
        }
    }
}
