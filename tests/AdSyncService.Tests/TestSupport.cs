using System.IO;
using AdSyncService.Configuration;
using Gurock.SmartInspect;
using Xunit;

// The service keeps static state (SiAuto, SyncConfig.Current, Operators.Active).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdSyncService.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Sends every entry of SiAuto.Si to a new file and returns its path.
        /// </summary>
        public static string StartLog()
        {
            string file = Path.GetTempFileName();
            SiAuto.Si.Connections = "file(filename=\"" + file + "\")";
            SiAuto.Si.Level = Level.Debug;
            SiAuto.Si.Enabled = true;
            return file;
        }

        /// <summary>
        /// Writes SyncConfig.xml where the service reads it and reloads it.
        /// </summary>
        public static void WriteConfig(string xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SyncConfig.FileName));
            File.WriteAllText(SyncConfig.FileName, xml);
            SyncConfig.Reload();
        }

        public static string Config(string queries, string options)
        {
            return "<SyncConfig><Queries>" + queries + "</Queries><Options>" + options + "</Options></SyncConfig>";
        }

        public static void RemoveConfig()
        {
            File.Delete(SyncConfig.FileName);
            SyncConfig.Reload();
        }
    }
}
