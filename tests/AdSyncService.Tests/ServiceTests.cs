/*
 * Checks the service's licence check and config loading. One test runs the built executable under
 * mono in an empty temporary folder and reads the log it writes there. Another writes licence
 * files with a refused ADSync entry and calls Start and Stop directly with a host that records the
 * exit code. The last loads a full SyncConfig.xml and compares every setting. Dispose deletes the
 * licence and config files so that later tests start without them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AdSyncService.Configuration;
using Topshelf;
using Xunit;

namespace AdSyncService.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The licence file is expected here, under the common application data folder.
        /// </summary>
        private static readonly string LicenceFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Example Vendor", "dnaFusion", "License", "License.dat");

        // Where SyncService.SetupSi logs when no SmartInspect.sic file exists, below the working folder under Mono.
        private const string LogFile = "Example Vendor\\ADSync\\Log Files/ADSync.sil";

        /// <summary>
        /// Stands in for Topshelf's host and keeps the exit code passed to Stop, so a test can see
        /// whether Start asked the host to stop.
        /// </summary>
        private class RecordingHost : HostControl
        {
            public TopshelfExitCode? ExitCode;

            public void Stop(TopshelfExitCode exitCode)
            {
                ExitCode = exitCode;
            }
        }

        public void Dispose()
        {
            File.Delete(LicenceFile);
            TestSupport.RemoveConfig();
        }

        [Fact]
        public void ServiceStopsAtTheLicenceCheckWithoutALicence()
        {
            // The test needs no licence file present; an earlier test's file is removed by
            // Dispose.
            Assert.False(File.Exists(LicenceFile));
            // A fresh working folder keeps the relative log path from mixing with other runs, so
            // only this run's log is read.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);

            // The executable is run under mono from the test assembly's own folder, with that
            // folder name quoted.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location), "AdSyncService.exe") + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            };
            using (Process process = Process.Start(start))
            {
                // This fails if the process has not exited within 60 seconds, for example if it
                // kept running past the licence check.
                Assert.True(process.WaitForExit(60000));
                // AbnormalExit is 1, the code the service exits with when the licence is refused.
                Assert.Equal((int)TopshelfExitCode.AbnormalExit, process.ExitCode);
            }

            string log = File.ReadAllText(Path.Combine(folder, LogFile));
            Assert.Contains("License file not found.", log);
            Assert.Contains("ADSync service is not valid", log);
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("<ADSync>0</ADSync>", "ADSync service is not valid")]
        [InlineData("<ADSync expires=\"2999-01-01\">1</ADSync>", "ADSync service is not valid")]
        [InlineData("<ADSync expires=\"soon\">1</ADSync>", "Service Task Exception")]
        public void LicenceIsRefused(string entry, string logged)
        {
            // Writes a minimal licence whose Features hold the one ADSync entry from the test
            // case.
            Directory.CreateDirectory(Path.GetDirectoryName(LicenceFile));
            File.WriteAllText(LicenceFile, "<License><Features>" + entry + "</Features></License>");
            // The log path is relative to the test's working folder, and deleting it first means
            // the assertions see only this run's lines.
            File.Delete(LogFile);

            var host = new RecordingHost();
            var service = new SyncService();
            // Start runs the licence check, and the recording host captures the exit code if Start
            // stops the service.
            service.Start(host);
            service.Stop();

            // The three cases are refused for different reasons: an entry of 0, a 1 with a
            // far-future expiry, and an expiry that is not a date, which shows up as a task
            // exception.
            Assert.Equal(TopshelfExitCode.AbnormalExit, host.ExitCode);
            string log = File.ReadAllText(LogFile);
            Assert.Contains(logged, log);
            // Each licence file here exists, so the missing-file message must not appear even
            // though the licence is refused.
            Assert.DoesNotContain("License file not found.", log);
        }

        [Fact]
        public void ReloadReadsTheConfigFile()
        {
            // WriteConfig also reloads, so SyncConfig.Current reflects this XML before the
            // asserts.
            TestSupport.WriteConfig(
                "<SyncConfig><Queries><Server>dc1</Server><Path>LDAP://dc1/DC=a</Path><UserName>u</UserName>" +
                "<Password>p</Password><Group>g{0}</Group><Individual>i{0}</Individual><MemberOf>m{0}{1}</MemberOf></Queries>" +
                "<Options><SyncOnStartup>true</SyncOnStartup><Interval>5</Interval><IntervalRate>Minutes</IntervalRate>" +
                "<PurgeMethod>Remove</PurgeMethod><DefaultPassword>Static</DefaultPassword><StaticPassword>s</StaticPassword>" +
                "<ReEnableDisabledOperators>true</ReEnableDisabledOperators><OverrideProfiles><OverrideProfile>" +
                "<Name>Staff</Name><AdPath>CN=Staff</AdPath></OverrideProfile></OverrideProfiles></Options>" +
                "<Ignore><Operator>Admin</Operator><Profile>Guests</Profile></Ignore></SyncConfig>");

            SyncConfig config = SyncConfig.Current;
            Assert.True(config.Exists());
            Assert.Equal(new[] { "dc1", "LDAP://dc1/DC=a", "u", "p", "g{0}", "i{0}", "m{0}{1}" },
                new[] { config.Queries.Server, config.Queries.Path, config.Queries.UserName, config.Queries.Password,
                    config.Queries.Group, config.Queries.Individual, config.Queries.MemberOf });
            Assert.True(config.Options.SyncOnStartup);
            Assert.Equal(5, config.Options.Interval);
            Assert.Equal(IntervalRate.Minutes, config.Options.IntervalRate);
            Assert.Equal(PurgeMethod.Remove, config.Options.PurgeMethod);
            Assert.Equal(DefaultPassword.Static, config.Options.DefaultPassword);
            Assert.Equal("s", config.Options.StaticPassword);
            Assert.True(config.Options.ReEnableDisabledOperators);
            Assert.Equal("CN=Staff", config.Options.OverrideProfiles.Single(p => p.Name == "Staff").AdPath);
            // Matching ignores case, but only within the item's own type: Admin is listed as an
            // Operator, not as a Profile.
            Assert.True(config.Ignore.Contains<IgnoreOperator>("ADMIN"));
            Assert.False(config.Ignore.Contains<IgnoreProfile>("Admin"));
            Assert.True(config.Ignore.Contains<IgnoreProfile>("guests"));

            // With the file gone, the reload puts defaults back, so Exists is false and the
            // override list is empty.
            TestSupport.RemoveConfig();
            Assert.False(SyncConfig.Current.Exists());
            Assert.Empty(SyncConfig.Current.Options.OverrideProfiles);
        }
    }
}
