/*
 * Checks LicenseManager against the local licence server, with a clean registry before and after
 * each test. It covers the reason given for a missing key and for a refused key, and whether the
 * machine id stays the same between calls. It also covers the offline grace period counted from
 * the last valid check stored in the registry.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace CalviVik.Tests
{
    public class LicenseManagerTests : IDisposable
    {
        public LicenseManagerTests()
        {
            _ = Support.ServerBase;
            Support.ClearRegistry();
        }

        public void Dispose()
        {
            Support.ClearRegistry();
            // Undoes the theory's pointing of the licence address at a dead port.
            Environment.SetEnvironmentVariable("LICENSE_API_BASE", Support.ServerBase);
        }

        [Fact]
        public void KeyIsCheckedWithTheServerFromAMachineIdMadeOnce()
        {
            // With the registry cleared there is no key, so validation fails before any server
            // answer matters.
            Assert.Equal("no_key", LicenseManager.Validate().Reason);

            LicenseManager.SaveLicenseKey("ABCD-1234");
            var result = LicenseManager.Validate();
            Assert.False(result.Valid);
            Assert.Equal("invalid_key", result.Reason);

            string machineId = LicenseManager.GetMachineId();
            Assert.False(string.IsNullOrEmpty(machineId));
            // A second call must give the same id, not a new one.
            Assert.Equal(machineId, LicenseManager.GetMachineId());
        }

        [Theory]
        [InlineData(2, true, "offline_grace")]
        [InlineData(8, false, "offline")]
        public void UnreachableServerCountsTheLastValidCheckForSevenDays(int daysAgo, bool valid, string reason)
        {
            // Nothing listens on this port, so validation can only use the stored last-valid time.
            Environment.SetEnvironmentVariable("LICENSE_API_BASE", "http://127.0.0.1:" + Support.FreePort());
            LicenseManager.SaveLicenseKey("ABCD-1234");
            // The round-trip "o" format stores the time as UTC in ISO 8601, in the key the add-in
            // reads.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\QuarotoAddin"))
                key.SetValue("LastValidUtc", DateTime.UtcNow.AddDays(-daysAgo).ToString("o"));

            // The test name sets a seven-day limit: 2 days ago falls inside it (valid,
            // offline_grace) and 8 days ago falls outside it (invalid, offline).
            var result = LicenseManager.Validate();
            Assert.Equal(valid, result.Valid);
            Assert.Equal(reason, result.Reason);
        }
    }
}
