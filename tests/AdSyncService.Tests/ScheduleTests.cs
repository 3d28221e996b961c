/*
 * Checks when the next sync falls due. It writes small configs, builds an Operators and reads its
 * private _nextPollTime by reflection as minutes from now. The tests cover the interval counted in
 * minutes or hours, the one-minute wait before a startup sync, and how BeginSync followed by
 * SetNextPollTime moves that time.
 */
using System;
using System.IO;
using System.Reflection;
using AdSyncService.Configuration;
using Xunit;

namespace AdSyncService.Tests
{
    public class ScheduleTests : IDisposable
    {
        /// <summary>
        /// Sets only the LDAP path; the other query settings keep their empty defaults.
        /// </summary>
        private const string Queries = "<Path>LDAP://127.0.0.1/DC=example,DC=test</Path>";

        public void Dispose()
        {
            TestSupport.RemoveConfig();
        }

        private static double MinutesToNextSync(Operators.Operators op)
        {
            // The field name is looked up by string, so renaming _nextPollTime breaks these tests
            // only when they run.
            var next = (DateTime)typeof(Operators.Operators)
                .GetField("_nextPollTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(op);
            return (next - DateTime.Now).TotalMinutes;
        }

        /// <summary>
        /// Each case gives a rate, an interval and the expected minutes; Hours with 2 gives 2 × 60
        /// = 120.
        /// </summary>
        [Theory]
        [InlineData("Minutes", 15, 15)]
        [InlineData("Hours", 2, 120)]
        public void IntervalCountsInItsRate(string rate, int interval, int minutes)
        {
            TestSupport.WriteConfig(TestSupport.Config(Queries,
                "<Interval>" + interval + "</Interval><IntervalRate>" + rate + "</IntervalRate>"));
            using (var op = new Operators.Operators())
            {
                // The poll time is fixed when the constructor runs, so by the time it is read it
                // lies just under the full interval; 0.1 minute allows for that delay.
                Assert.InRange(MinutesToNextSync(op), minutes - 0.1, minutes);
                Assert.False(op.IsTimeToSync());
            }
        }

        [Fact]
        public void StartupSyncIsOneMinuteAwayUntilASyncRan()
        {
            TestSupport.WriteConfig(TestSupport.Config(Queries,
                "<SyncOnStartup>true</SyncOnStartup><Interval>3</Interval><IntervalRate>Hours</IntervalRate>"));
            using (var op = new Operators.Operators())
            {
                // With SyncOnStartup the first sync is due about one minute out, not after the
                // 3-hour interval.
                Assert.InRange(MinutesToNextSync(op), 0.9, 1);
                op.BeginSync();
                op.SetNextPollTime();
                // Once a sync has begun, the next one comes a full interval later: 3 hours is 180
                // minutes.
                Assert.InRange(MinutesToNextSync(op), 179.9, 180);
            }
        }

        [Fact]
        public void BeginSyncWithoutFileOrPathKeepsTheStartupWait()
        {
            const string options = "<SyncOnStartup>true</SyncOnStartup><Interval>3</Interval>";
            // An empty Queries element leaves Path empty, so BeginSync has nothing to run, and the
            // startup wait must stay at one minute.
            TestSupport.WriteConfig(TestSupport.Config("", options));
            using (var op = new Operators.Operators())
            {
                op.BeginSync();
                op.SetNextPollTime();
                Assert.InRange(MinutesToNextSync(op), 0.9, 1);
            }

            TestSupport.WriteConfig(TestSupport.Config(Queries, options));
            // The file is deleted without a reload, so Current still holds the path but Exists is
            // false; BeginSync must still leave the one-minute wait.
            File.Delete(SyncConfig.FileName);
            using (var op = new Operators.Operators())
            {
                op.BeginSync();
                op.SetNextPollTime();
                Assert.InRange(MinutesToNextSync(op), 0.9, 1);
            }
        }
    }
}
