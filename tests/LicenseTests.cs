/*
 * Checks License's maintenance notices against dates set relative to now: with a date ten days
 * back the licence is in maintenance and gives one warning and no error, two months back it is out
 * of maintenance and gives the error instead, and Decode returns null for text that does not
 * decode.
 */
using System;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The maintenance rules behind the licence notices of the server's background work.
    /// </summary>
    public class LicenseTests
    {
        [Fact]
        public void WarnsOncePerDayInTheMonthAfterMaintenanceEnds()
        {
            // MustNotifyMaintenanceWarning keeps state in the License object, so asking a second
            // time straight away returns false.
            License license = new License("", "", "", "any", 3, DateTime.Now.AddDays(-10));
            Assert.True(license.InMaintenance());
            Assert.True(license.MustNotifyMaintenanceWarning());
            Assert.False(license.MustNotifyMaintenanceWarning());
            Assert.False(license.MustNotifyMaintenanceError());
        }

        [Fact]
        public void ReportsTheEndOfMaintenanceAMonthLater()
        {
            License license = new License("", "", "", "any", 3, DateTime.Now.AddMonths(-2));
            Assert.False(license.InMaintenance());
            Assert.False(license.MustNotifyMaintenanceWarning());
            Assert.True(license.MustNotifyMaintenanceError());
        }

        [Fact]
        public void RefusesALicenceThatDoesNotDecode()
        {
            // Decode is run with Server.Debug writing to the temp folder and a default
            // ServerConfig in place.
            Server.Debug = new TraceServer(System.IO.Path.GetTempPath());
            Server.Config = new ServerConfig();
            Assert.Null(License.Decode("LICENSE_KEY_PLACEHOLDER", "made-up-licence"));
        }
    }
}
