/*
 * Checks that the trace listener writes indent changes as one enter or leave entry per level and
 * failures as error entries, by reading back the tab-separated log file the test starts.
 */
using System.IO;
using System.Linq;
using Gurock.SmartInspect;
using Gurock.SmartInspect.DebugTrace;
using Xunit;

namespace AdSyncService.Tests
{
    public class TraceTests
    {
        [Fact]
        public void ListenerLogsIndentChangesAndFailures()
        {
            string log = TestSupport.StartLog();
            var listener = new SmartInspectTraceListener(new Session(SiAuto.Si, "Trace"));

            // Setting level 2 produces the two Enter entries before "deep".
            listener.IndentLevel = 2;
            listener.WriteLine("deep");
            listener.IndentLevel = 0;
            listener.WriteLine("back");
            listener.Fail("failed", "details");

            string[][] entries = File.ReadAllLines(log).Select(l => l.Split('\t')).ToArray();
            Assert.Equal(new[] { "Enter: Entering", "Enter: Entering", "deep", "Leave: Leaving", "Leave: Leaving", "back", "failed: details" },
                entries.Select(e => e[3]));
            // Column 3 of each log line is the message and column 1 is the level.
            Assert.Equal("Error", entries.Last()[1]);
        }
    }
}
