using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace AdSyncService.Configuration
{
    public enum IntervalRate
    {
        Minutes,
        Hours
    }

    public enum PurgeMethod
    {
        Disable,
        Remove
    }

    public enum DefaultPassword
    {
        Blank,
        Random,
        Static
    }

    /// <summary>
    /// The service settings, read from SyncConfig.xml in the service's data folder.
    /// </summary>
    public class SyncConfig
    {
        public static readonly string FileName = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Example Vendor\\ADSync", "SyncConfig.xml");

        /// <summary>
        /// Defaults until Reload finds a file.
        /// </summary>
        public static SyncConfig Current { get; private set; } = new SyncConfig();

        public Queries Queries { get; set; } = new Queries();

        public Options Options { get; set; } = new Options();

        public Ignore Ignore { get; set; } = new Ignore();

        /// <summary>
        /// Re-reads the file, or falls back to defaults when there is none. A malformed file
        /// throws and leaves Current as it was.
        /// </summary>
        public static void Reload()
        {
            if (!File.Exists(FileName))
            {
                Current = new SyncConfig();
                return;
            }

            using (FileStream stream = File.OpenRead(FileName))
            {
                Current = (SyncConfig)new XmlSerializer(typeof(SyncConfig)).Deserialize(stream);
            }
        }

        public bool Exists()
        {
            return File.Exists(FileName);
        }
    }

    public class Queries
    {
        public string Server { get; set; } = "";

        public string Path { get; set; } = "";

        public string UserName { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>
        /// Filter for the members of a group; {0} is the group's distinguished name.
        /// </summary>
        public string Group { get; set; } = "";

        /// <summary>
        /// Filter for one user; {0} is the account name.
        /// </summary>
        public string Individual { get; set; } = "";

        /// <summary>
        /// Filter for one user in a group; {0} is the group's distinguished name, {1} the account name.
        /// </summary>
        public string MemberOf { get; set; } = "";
    }

    public class Options
    {
        public bool SyncOnStartup { get; set; }

        public int Interval { get; set; } = 1;

        public IntervalRate IntervalRate { get; set; } = IntervalRate.Hours;

        public PurgeMethod PurgeMethod { get; set; }

        public DefaultPassword DefaultPassword { get; set; }

        public string StaticPassword { get; set; } = "";

        public bool ReEnableDisabledOperators { get; set; }

        public List<OverrideProfile> OverrideProfiles { get; set; } = new List<OverrideProfile>();
    }

    /// <summary>
    /// Binds a profile to an AD group in place of the profile's own AD path.
    /// </summary>
    public class OverrideProfile
    {
        public string Name { get; set; }

        public string AdPath { get; set; }

        public override string ToString()
        {
            return Name + " = " + AdPath;
        }
    }

    public class Ignore
    {
        [XmlElement("Operator", typeof(IgnoreOperator))]
        [XmlElement("Profile", typeof(IgnoreProfile))]
        public List<IgnoreItem> Items { get; set; } = new List<IgnoreItem>();

        public bool Contains<T>(string name) where T : IgnoreItem
        {
            return Items.OfType<T>().Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class IgnoreItem
    {
        [XmlText]
        public string Name { get; set; }
    }

    public class IgnoreOperator : IgnoreItem
    {
    }

    public class IgnoreProfile : IgnoreItem
    {
    }
}
