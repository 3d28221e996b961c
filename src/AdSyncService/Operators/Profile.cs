/*
 * Represents one operator profile bound to an AD group. Start searches AD with the Group query for
 * the profile's distinguished name and turns each result into a Member tagged with the profile
 * name. Operators builds a list of these profiles, and the extension sums each profile's member
 * outcome counts for the sync report.
 */
using Gurock.SmartInspect;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace AdSyncService.Operators
{
    public class Profile
    {
        private Session _session;
        /// <summary>
        /// Group Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Distinguished Name
        /// </summary>
        public string DistingishedName { get; private set; }

        /// <summary>
        /// List of members
        /// </summary>
        public List<Member> Members { get; set; }

        public Profile()
        {
            _session = new Session(SiAuto.Si, "Profile");
            Members = new List<Member>();
        }

        public Profile(string name, string distingishedName)
            : this()
        {
            // Replaces the session made by the parameterless constructor so that log entries carry
            // the profile name.
            _session = new Session(SiAuto.Si, "Profile - " + name);
            Name = name;
            DistingishedName = distingishedName;
        }

        public override string ToString()
        {
            return Name;
        }

        public Member this[string index]
        {
            get {
                // Looks a member up by account name, ignoring case; returns null when no member
                // matches.
                return Members.Where(q => q.Name.Equals(index, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
        }

        public int SyncCount(Validation value)
        {
            // Counts members whose Validated equals value; for example, None counts members that
            // needed no change.
            return Members.Where(q => q.Validated == value).Count();
        }
        
        /// <summary>
        /// Loads the members of the profile&apos;s group
        /// from active directory.
        /// </summary>
        public Profile Start()
        {
            _session.EnterMethod(this, "Start");
            try {
                _session.LogString("Group", Name);

                using (DirectoryEntry root = AdUtility.DefaultDirectoryEntry(Configuration.SyncConfig.Current.Queries.Path))
                    using (DirectorySearcher search = new DirectorySearcher(root) {
                        Filter = string.Format(Configuration.SyncConfig.Current.Queries.Group, DistingishedName)
                    }) {
                        search.PropertiesToLoad.Add("sAMAccountName");
                        search.PropertiesToLoad.Add("userAccountControl");
                        search.PropertiesToLoad.Add("userPrincipalName");
                        try {
                            // FindAll returns a disposable collection, hence the using; adding
                            // stops once Active turns false.
                            using (var results = search.FindAll()) {
                                foreach (SearchResult result in results) {
                                    if (!Operators.Active) {
                                        break;
                                    }
                                    Members.Add(new Member(result, Name));
                                }
                            }
                            _session.LogCollection("Members", Members);
                        } catch (Exception ex) {
                            // A search error, or a Member constructor throwing for a missing
                            // sAMAccountName, is logged here; members added before it stay in the
                            // list and Start still returns this profile.
                            _session.LogException(ex);
                        }
                    }

                // Returning this lets RetrieveProfiles create and load a profile in one
                // expression.
                return this;
            } finally {
                _session.LeaveMethod(this, "Start");
            }
        }
    }

    public static class ProfileCollectionExtension
    {
        public static int TotalValidationResult(this List<Profile> self, Validation value)
        {
            // Sums SyncCount over all profiles; an empty list gives 0.
            return self.Select(q=>q.SyncCount(value)).Sum();
        }
    }
}
