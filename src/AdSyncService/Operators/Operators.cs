/*
 * Drives the periodic sync between Active Directory groups and the operator store. A caller polls
 * IsTimeToSync, runs BeginSync, and calls SetNextPollTime to schedule the next pass. The
 * constructor sets the first time, and Dispose clears the shared Active flag, which ends long
 * loops early. Each pass reloads configuration, builds the profile list with members loaded from
 * AD, and purges operators missing from AD or from their profile's group by disabling or removing
 * them. It then validates every member as an operator and logs counts. AD searches use configured
 * LDAP filter templates filled with escaped user names.
 */
using OpenOptions.dnaFusion.Library;
using Gurock.SmartInspect;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AdSyncService.Operators
{
    public class Operators : IDisposable
    {
        /// <summary>
        /// Static flag shared by every instance and also read by Profile.Start; it is true from
        /// construction until Dispose, and the profile, purge and member-loading loops stop early
        /// once it is false.
        /// </summary>
        public static bool Active = false;

        private readonly Session _session;
        /// <summary>
        /// Set in the constructor and cleared by StopPolling; while it is false, BeginSync returns
        /// at once.
        /// </summary>
        private bool _pollActive;

        private readonly object _lockObject = new object();

        /// <summary>
        /// Records that the startup sync has completed, so SetNextPollTime switches from the
        /// one-minute startup delay to the configured interval.
        /// </summary>
        private bool _syncedOnStartup;
        /// <summary>
        /// MaxValue keeps IsTimeToSync false until a poll time has been set.
        /// </summary>
        private DateTime _nextPollTime = DateTime.MaxValue;

        public Operators()
        {
            _session = new Session(SiAuto.Si, "Operator Sync");

            try {
                string server = Configuration.SyncConfig.Current.Queries.Server ?? "";
                using (DirectoryEntry root = AdUtility.DefaultDirectoryEntry("LDAP://" + server + (server.Length > 0 ? "/" : "") + "RootDSE")) {
                    _session.LogString("defaultNamingContext", root.Properties["defaultNamingContext"].Value.ToString());
                }
            } catch (Exception ex) {
                _session.LogException(ex);
            }

            lock (_lockObject) {
                Active = true;
            }

            SetNextPollTime();
            _pollActive = true;
        }

        public void Dispose()
        {
            lock (_lockObject) {
                Active = false;
            }
            StopPolling();
        }

        private void StopPolling()
        {
            _pollActive = false;
        }

        public void SetNextPollTime()
        {
            // Worked example: with SyncOnStartup on and no startup sync done yet, the result is
            // now plus one minute; otherwise an Interval of 6 gives now plus 6 minutes under
            // IntervalRate Minutes, and now plus 6 hours under any other rate.
            TimeSpan time;
            try {
                if (Configuration.SyncConfig.Current.Options.SyncOnStartup && !_syncedOnStartup) {
                    time = TimeSpan.FromMinutes(1);
                } else {
                    switch (Configuration.SyncConfig.Current.Options.IntervalRate) {
                        case Configuration.IntervalRate.Minutes:
                            time = TimeSpan.FromMinutes(Configuration.SyncConfig.Current.Options.Interval);
                            break;
                        default:
                            time = TimeSpan.FromHours(Configuration.SyncConfig.Current.Options.Interval);
                            break;
                    }
                }
            } catch (Exception ex) {
                // If reading the options throws, a fixed one-hour delay is used instead.
                _session.LogException("Unable to configure poll rate via configuration file due to an unexpected error", ex);
                _session.LogVerbose("Using default one hour poll rate");

                time = TimeSpan.FromHours(1);
            }
            // BeginSync does not move _nextPollTime, so IsTimeToSync keeps returning true until
            // this method is called again.
            _nextPollTime = DateTime.Now.Add(time);

            _session.LogDateTime(Level.Debug, "Next Sync Operation", _nextPollTime);
        }

        public bool IsTimeToSync()
        {
            return (_nextPollTime <= DateTime.Now);
        }

        public void BeginSync()
        {
            // Nothing runs without a configuration file or after StopPolling; the configuration is
            // then reloaded so each pass uses current settings.
            if (!Configuration.SyncConfig.Current.Exists()) { return; }
            if (!_pollActive) { return; }
            _session.EnterMethod(Level.Debug, this, "BeginSync");
            try {
                Configuration.SyncConfig.Reload();

                if (string.IsNullOrEmpty(Configuration.SyncConfig.Current.Queries.Path)) {
                    _session.LogDebug("Base LDAP path must be specified before a sync can be run.");
                    return;
                }

                // Order matters: profiles and their AD members are loaded first, operators are
                // purged against that list, each member is then added or updated, and only
                // afterwards are the counts read from each member's Validated state.
                List<Profile> profiles = RetrieveProfiles();

                int purged = PurgeOperaters(profiles);

                ValidateAsOperator(profiles);

                LogIncompletes(profiles);

                _session.LogInt("Operators purged", purged);
                _session.LogInt("Operators added", profiles.TotalValidationResult(Validation.Added));
                _session.LogInt("Operators modified", profiles.TotalValidationResult(Validation.Modified));
                _session.LogInt("Incomplete operators", profiles.TotalValidationResult(Validation.Incomplete));
                _session.LogInt("Skipped operators", profiles.TotalValidationResult(Validation.None));
                // The startup flag is set only when the pass reaches this point; an early return
                // for a missing path or an exception leaves it false, so the next SetNextPollTime
                // again picks the one-minute delay.
                if (Configuration.SyncConfig.Current.Options.SyncOnStartup && !_syncedOnStartup) {
                    _syncedOnStartup = true;
                }
            } catch (Exception ex) {
                _session.LogException(ex);
            } finally {
                _session.LeaveMethod(Level.Debug, this, "BeginSync");
            }
        }

        private void ValidateAsOperator(IEnumerable<Profile> profiles)
        {
            _session.EnterMethod(this, "ValidateAsOperator");
            try {
                // An exception escaping one member's validation leaves this loop, so the members
                // after it are not processed in that pass.
                foreach (Member member in profiles.SelectMany(a => a.Members)) {
                    member.ValidateAsOperator();
                }
            } finally {
                _session.LeaveMethod(this, "ValidateAsOperator");
            }
        }

        private void LogIncompletes(IEnumerable<Profile> profiles)
        {
            // Each member logs its own ProfileName.
            foreach (Member member in profiles.SelectMany(a => a.Members).Where(m => m.Validated == Validation.Incomplete)) {
                _session.LogMessage("Unable to validate member {0} of profile {1}", member.Name, member.ProfileName);
            }
        }

        /// <summary>
        /// Retrieves a configured profile&apos;s information and
        /// allows the service to integrate it.
        /// </summary>
        /// <returns></returns>
        private List<Profile> RetrieveProfiles()
        {
            _session.EnterMethod(this, "RetrieveProfiles");
            try {
                List<Profile> profiles = new List<Profile>();
                // When any override profiles are configured, only profiles named among them are
                // synced, using the override AD path; otherwise each profile's own ADPath is used.
                var orides = Configuration.SyncConfig.Current.Options.OverrideProfiles;
                if (orides.Any()) {
                    _session.LogCollection("Override Profiles are being used so the bindings between Profile and AD Groups are not defined in DNAFusion.", orides);
                }

                DNAAuditTrails objDNAAuditTrail = null;
                try {
                    objDNAAuditTrail =
                        (DNAAuditTrails)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("DA1E7C2C-0E87-460E-AFB3-44DB1D176E21")));
                } catch (Exception ex) {
                    _session.LogException(ex);
                }

                if (objDNAAuditTrail != null) {
                    IDNAOperatorProfiles operatorProfiles = objDNAAuditTrail.GetDNAOperatorProfiles("");

                    // The profile collection is indexed from 1 to Count inclusive; once Active is
                    // false, the profiles built so far are returned.
                    for (int ix = 1; ix <= operatorProfiles.Count; ix++) {
                        if (!Active) {
                            return profiles;
                        }
                        IDNAOperatorProfile profile = operatorProfiles[ix];

                        string path = string.Empty;
                        if (orides.Count > 0) {
                            var oride = orides.FirstOrDefault(p => p.Name.Equals(profile.ProfileName, StringComparison.OrdinalIgnoreCase));
                            if (oride != null) {
                                path = oride.AdPath;
                            }
                        } else {
                            path = profile.ADPath;
                        }
                        // Profiles without a path are skipped, and each kept profile loads its AD
                        // members at once through Start.
                        if (!string.IsNullOrEmpty(path)) {
                            profiles.Add(new Profile(profile.ProfileName, path).Start());
                        }
                    }
                }

                _session.LogCollection("Profiles with an AD Path, all others where skipped.", profiles);

                return profiles;
            } finally {
                _session.LeaveMethod(this, "RetrieveProfiles");
            }
        }

        /// <summary>
        /// Purge operators based on differences
        /// between local and active directory
        /// states. For example, if an
        /// operator exists locally but
        /// not active directory that
        /// the operator will need
        /// to be removed or
        /// disabled.
        /// </summary>
        /// <param name="profiles"></param>
        /// <returns></returns>
        private int PurgeOperaters(List<Profile> profiles)
        {
            _session.EnterMethod(this, "PurgeOperaters");
            try {
                DNAAuditTrails objDNAAuditTrail = null;
                try {
                    objDNAAuditTrail =
                            (DNAAuditTrails)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("DA1E7C2C-0E87-460E-AFB3-44DB1D176E21")));
                } catch (Exception ex) {
                    // If the COM object cannot be created, nothing is purged and 0 is returned.
                    _session.LogException("Unable to create DNAAuditTrails object", ex);
                    return 0;
                }

                int purged = 0;
                IDNAOperators Operators = objDNAAuditTrail.GetDNAOperators();
                // Operators are indexed from 1 to Count; if Active turns false, the count so far
                // is returned.
                for (int ix = 1; ix <= Operators.Count; ix++) {
                    if (!Active) {
                        return purged;
                    }
                    IDNAOperator Operator = Operators[ix];

                    // Ignored operators, and operators whose profile is loaded and configured as
                    // ignored, are skipped before any AD lookup.
                    if (Configuration.SyncConfig.Current.Ignore.Contains<Configuration.IgnoreOperator>(Operator.UserName)) {
                        _session.LogMessage("Skipping Operator '{0}', is configured to be ignored.", Operator.UserName);
                        continue;
                    }
                    // An operator whose profile is not among the loaded profiles is not skipped
                    // here; OperatorIsMemberOfGroup then finds no profile and returns false, so
                    // such an operator that is still found in AD is purged.
                    Profile profile = profiles.Find(p => p.Name.Equals(Operator.ProfileName, StringComparison.OrdinalIgnoreCase));
                    if (profile != null && Configuration.SyncConfig.Current.Ignore.Contains<Configuration.IgnoreProfile>(profile.Name)) {
                        _session.LogMessage("Skipping Operator '{0}', is a member of a profile that is configured to be ignored.", Operator.UserName);
                        continue;
                    }
                    // Only operators actually disabled or removed are counted.
                    if (ValidateOperator(profiles, Operator)) { purged++; }
                }

                return purged;
            } finally {
                _session.LeaveMethod(this, "PurgeOperaters");
            }
        }

        private bool ValidateOperator(List<Profile> profiles, IDNAOperator self)
        {
            _session.EnterMethod(this, "Validate");
            try {
                _session.LogString("Operator", self.UserName);

                // Under the Disable method an already disabled operator needs no check; under
                // Remove, disabled operators are still looked up and may be removed.
                if (self.OperatorEnabled == 0 && Configuration.SyncConfig.Current.Options.PurgeMethod == Configuration.PurgeMethod.Disable) {
                    _session.LogMessage("Skipping, Operator is already disabled and purge method is to disable user.");
                    return false;
                }

                using (DirectoryEntry root = AdUtility.DefaultDirectoryEntry(Configuration.SyncConfig.Current.Queries.Path))
                    using (DirectorySearcher search = new DirectorySearcher(root) {
                        Filter = string.Format(Configuration.SyncConfig.Current.Queries.Individual, EscapeLdapFilterValue(self.UserName))
                    }) {
                        search.PropertiesToLoad.Add("sAMAccountName");
                        search.PropertiesToLoad.Add("userAccountControl");

                        SearchResult result;
                        try {
                            // A failed search leaves the operator unchanged and uncounted.
                            result = search.FindOne();
                        } catch (Exception ex) {
                            _session.LogException(ex);
                            return false;
                        }

                        return Purge(result, ref self, profiles);
                    }
            } finally {
                _session.LeaveMethod(this, "Validate");
            }
        }

        /// <summary>
        /// Manage the configured Purge Method.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="self"></param>
        /// <param name="profiles"></param>
        /// <returns></returns>
        private bool Purge(SearchResult result, ref IDNAOperator self, List<Profile> profiles)
        {
            // A null result means the Individual query found no such user in AD; a found user who
            // is not in the profile's group is handled the same way below. Disable sets
            // OperatorEnabled to 0 and calls Modify, while Remove calls Remove; true is returned
            // only when that call succeeds.
            if (result == null) {
                switch (Configuration.SyncConfig.Current.Options.PurgeMethod) {
                    case Configuration.PurgeMethod.Disable:
                        _session.LogMessage("Operator was not found in active directory, disabling operator.");
                        self.OperatorEnabled = 0;
                        try {
                            self.Modify();
                            return true;
                        } catch (Exception ex) {
                            _session.LogException("Unable to disable operator", ex);
                            return false;
                        }
                    case Configuration.PurgeMethod.Remove:
                        _session.LogMessage("Operator was not found in active directory, removing operator.");
                        try {
                            self.Remove();
                            return true;
                        } catch (Exception ex) {
                            _session.LogException("Unable to remove operator", ex);
                            return false;
                        }
                }
            } else if (!OperatorIsMemberOfGroup(profiles, self)) {
                switch (Configuration.SyncConfig.Current.Options.PurgeMethod) {
                    case Configuration.PurgeMethod.Disable:
                        _session.LogMessage("Operator is no longer a member of {0}, disabling operator.", self.ProfileName);
                        self.OperatorEnabled = 0;
                        try {
                            self.Modify();
                            return true;
                        } catch (Exception ex) {
                            _session.LogException("Unable to disable operator", ex);
                            return false;
                        }
                    case Configuration.PurgeMethod.Remove:
                        _session.LogMessage("Operator is no longer a member of {0}, removing operator.", self.ProfileName);
                        try {
                            self.Remove();
                            return true;
                        } catch (Exception ex) {
                            _session.LogException("Unable to remove operator", ex);
                            return false;
                        }
                }
            }

            // Any other purge method, or a user who is still a group member, leaves the operator
            // untouched and returns false.
            return false;
        }

        /// <summary>
        /// Determines if an operator is a member of
        /// the profile.
        /// </summary>
        /// <param name="profiles"></param>
        /// <param name="self"></param>
        /// <returns></returns>
        private bool OperatorIsMemberOfGroup(List<Profile> profiles, IDNAOperator self)
        {
            _session.EnterMethod(this, "OperatorIsMemberOfGroup");
            try {
                // The operator's profile name is matched against the loaded profiles ignoring
                // case; no match counts as not a member.
                Profile profile = profiles.Find(p => p.Name.Equals(self.ProfileName, StringComparison.OrdinalIgnoreCase));
                if (profile == null) {
                    _session.LogString("Unable to locate profile", self.ProfileName);
                    return false;
                }

                _session.LogString("Group", self.ProfileName);

                using (DirectoryEntry root = AdUtility.DefaultDirectoryEntry(Configuration.SyncConfig.Current.Queries.Path))
                    using (DirectorySearcher search = new DirectorySearcher(root) {
                        Filter = string.Format(Configuration.SyncConfig.Current.Queries.MemberOf, profile.DistingishedName, EscapeLdapFilterValue(self.UserName))
                    }) {
                        search.PropertiesToLoad.Add("sAMAccountName");

                        try {
                            bool isMember = false;
                            SearchResult result = search.FindOne();
                            if (result != null) {
                                // Membership is confirmed only if the returned sAMAccountName
                                // equals the operator's user name, ignoring case.
                                if (result.Properties["sAMAccountName"][0].ToString().Equals(self.UserName, StringComparison.OrdinalIgnoreCase)) {
                                    isMember = true;
                                }
                            }
                            _session.LogBool("return", isMember);
                            return isMember;
                        } catch (Exception ex) {
                            // A search error leaves the operator as it is, as for a member.
                            _session.LogException(ex);
                            return true;
                        }
                    }
            } finally {
                _session.LeaveMethod(this, "OperatorIsMemberOfGroup");
            }
        }

        /// <summary>
        /// Escapes a value for safe use inside an LDAP search filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value)) { return value; }
            StringBuilder builder = new StringBuilder(value.Length);
            // Backslash, asterisk, both parentheses and NUL each become a backslash plus their
            // two-digit hex code; for example (x*) becomes \28x\2a\29, and all other characters
            // are copied as they are.
            foreach (char c in value) {
                switch (c) {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }
    }
}
