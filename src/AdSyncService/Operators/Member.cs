/*
 * Turns one Active Directory search result into a member of a named profile and reconciles it with
 * the matching operator record reached through the DNAAuditTrails COM object. The constructor
 * reads the account name, the principal name and the account-control flags, and creates a logging
 * session named after the account. ValidateAsOperator, called once per sync by Operators, looks
 * the operator up by account name. It then adds a new operator, updates the enabled state, profile
 * and email, or leaves the record alone. The outcome is kept in Validated, which Profile and
 * Operators later count for the sync report.
 */
using OpenOptions.dnaFusion.Library;
using Gurock.SmartInspect;
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace AdSyncService.Operators
{
    /// <summary>
    /// This class wraps
    /// <see cref="System.DirectoryServices.SearchResult">SearchResult</see>
    /// for an easier and consistent structure..
    /// </summary>
    public class Member
    {
        /// <summary>
        /// Gets or Sets the Operator &apos;User Name&apos; property.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or Sets the Operator Email address property.
        /// </summary>
        public string Email { get; private set; }

        /// <summary>
        /// Gets or Sets a value indicating whether the operator
        /// account is enabled.
        /// </summary>
        private bool Enabled { get; set; }

        private string Path { get; set; }

        /// <summary>
        /// Gets the profile the Operator is to be synced with.
        /// </summary>
        public string ProfileName { get; private set; }

        /// <summary>
        /// Gets the current validation state of the account.
        /// </summary>
        public Validation Validated { get; private set; }

        /// <summary>
        /// Logging session named after the account; it is created in the public constructor right
        /// after Name is read, which is the only way to build a Member from outside.
        /// </summary>
        private readonly Session _session;

        private Member()
        {
            // Every member starts as None and stays None when ValidateAsOperator finds nothing to
            // change; BeginSync reports those members as skipped.
            Validated =Validation.None;
        }

        private Member(string profileName)
            : this()
        {
            ProfileName = profileName;
        }

        /// <summary>
        /// Initializes a new instance of the Member Class.
        /// </summary>
        /// <param name="result">
        /// The result of a
        /// <see cref="System.DirectoryServices.DirectorySearcher">DirectorySearcher</see>
        /// and represents a list of active directory objects.
        /// </param>
        /// <param name="profileName">Name of Profie, in DNAFusion</param>
        public Member(SearchResult result, string profileName)
            : this(profileName)
        {
            // sAMAccountName is the key used to find the operator, so a missing value throws; in
            // Profile.Start that exception is caught outside the result loop, so later results of
            // the same search are not loaded.
            if (result.Properties.Contains("sAMAccountName")) {
                Name = result.Properties["sAMAccountName"][0].ToString();
            } else {
                SiAuto.Main.LogError("Member does not have property sAMAccountName");
                throw new Exception("Member in " + profileName + " is missing sAMAccountName");
            }

            _session = new Session(SiAuto.Si, "Member - " + Name);
            // userPrincipalName becomes Email; when it is absent Email stays null, and an existing
            // operator's email then compares unequal to it in ValidateAsOperator.
            if (result.Properties.Contains("userPrincipalName")) {
                Email = result.Properties["userPrincipalName"][0].ToString();
            } else {
                _session.LogWarning("Member " + Name + " does not have userPrincipalName property");
            }

            if (result.Properties.Contains("userAccountControl")) {
                Enabled = IsEnabled(result);
            } else {
                // A missing userAccountControl is treated as disabled, so an existing operator is
                // brought to disabled and a new one is added disabled.
                _session.LogWarning("Member " + Name + " does not have userAccountControl property - Will be disabled.");
                Enabled = false;
            }
            Path = result.Path;
        }

        private bool IsEnabled(SearchResult result)
        {
            // Bit 0x2 of userAccountControl is the account-disabled flag; for example 512 & 2 = 0
            // gives enabled, while 514 & 2 = 2 gives disabled.
            const int AccountDisabled = 0x2;
            return ((Convert.ToInt32(result.Properties["userAccountControl"][0]) & AccountDisabled) != AccountDisabled);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Validate and modify if necessary the operator
        /// in DNAFusion.
        /// </summary>
        public void ValidateAsOperator()
        {
            // The steps are: create the audit-trail COM object, look up the operator by account
            // name, then add, leave or update it. Each early return leaves Validated as
            // Incomplete, while a no-change result leaves it None.
            _session.EnterMethod(this, "ValidateAsOperator");
            try {
                _session.LogString("Name", Name);

                DNAAuditTrails objDNAAuditTrail = null;
                try {
                    // The object is created from a fixed COM class ID; if creation fails, the
                    // member is marked Incomplete and the method returns without touching the
                    // store.
                    objDNAAuditTrail =
                        (DNAAuditTrails)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("DA1E7C2C-0E87-460E-AFB3-44DB1D176E21")));
                } catch (Exception ex) {
                    Validated = Validation.Incomplete;
                    _session.LogException("Unable to create DNAAuditTrails object", ex);
                }
                if (objDNAAuditTrail == null) { return; }

                IDNAOperator Operator = null;
                try {
                    Operator = objDNAAuditTrail.GetDNAOperator(Name);
                } catch (Exception ex) {
                    // A not-found message is the normal case for a new member and leaves Operator
                    // null, so the member is added below; any other error marks it Incomplete and
                    // nothing is added or changed.
                    if (!ex.Message.Equals("DNA Operator not found!", StringComparison.OrdinalIgnoreCase)) {
                        Validated = Validation.Incomplete;
                        _session.LogException("Unable to retrieve operator", ex);
                        return;
                    }
                }

                // A null operator, or one with an empty user name, counts as missing and is added;
                // otherwise the enabled flag, the profile and the email must all match, ignoring
                // case, for nothing to change.
                if (Operator == null || string.IsNullOrEmpty(Operator.UserName)) {
                    AddOperator(Operator);
                } else if (Operator.OperatorEnabled == (Enabled ? 1 : 0) &&
                    Operator.ProfileName.Equals(ProfileName, StringComparison.OrdinalIgnoreCase) &&
                    Operator.Email.Equals(Email, StringComparison.OrdinalIgnoreCase)) {
                    _session.LogMessage("No changes are needed to be made");
                } else {
                    UpdateOperator(Operator);
                }
            } finally {
                _session.LeaveMethod(this, "ValidateAsOperator");
            }
        }

        private void UpdateOperator(IDNAOperator Operator)
        {
            _session.LogMessage("Updating operator: " + Operator.UserName);
            // Re-enabling an operator that the store holds as disabled happens only when
            // ReEnableDisabledOperators is set; disabling to match AD always happens.
            if (Operator.OperatorEnabled != (Enabled ? 1 : 0)) {
                if (Enabled) {
                    if (Configuration.SyncConfig.Current.Options.ReEnableDisabledOperators) {
                        Operator.OperatorEnabled = Enabled ? 1 : 0;
                        _session.LogMessage("Changed 'OperatorEnabled' to: {0}", Operator.OperatorEnabled);
                    } else {
                        _session.LogMessage("Operator: " + Operator.UserName + " is disabled in DNAFusion but enabled in AD. Skipping due to ReEnableDisabledOperators Setting");
                    }
                } else {
                    Operator.OperatorEnabled = Enabled ? 1 : 0;
                    _session.LogMessage("Changed 'OperatorEnabled' to: {0}", Operator.OperatorEnabled);
                }
            }

            // Profile and email are compared ignoring case, so a difference only in case is not
            // written back.
            if (!Operator.ProfileName.Equals(ProfileName, StringComparison.OrdinalIgnoreCase)) {
                Operator.ProfileName = ProfileName;
                _session.LogMessage("Changed 'ProfileName' to: {0}", ProfileName);
            }

            if (!Operator.Email.Equals(Email, StringComparison.OrdinalIgnoreCase)) {
                Operator.Email = Email;
                _session.LogMessage("Changed 'Email' to: {0}", Email);
            }

            // Modified is set before Modify is called and reset to Incomplete if Modify throws, so
            // the final status reflects whether the write succeeded.
            Validated = Validation.Modified;

            try {
                Operator.Modify();
            } catch (Exception ex) {
                Validated = Validation.Incomplete;
                _session.LogException("Unable to modify operator", ex);
            }
        }

        private void AddOperator(IDNAOperator Operator)
        {
            _session.LogMessage("Adding operator");

            // The passed-in operator is replaced by a fresh COM object filled from the AD values,
            // with Creation set to local time; an exception while creating it is not caught here
            // and passes through ValidateAsOperator to the catch in BeginSync.
            DNAOperator newOperator =
                (DNAOperator)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("19DE0DB7-56D8-4E8F-BC85-90AC7B912ABC")));
            newOperator.UserName = Name;
            newOperator.Creation = DateTime.Now;
            newOperator.ProfileName = ProfileName;
            newOperator.Email = Email;
            newOperator.OperatorEnabled = Enabled ? 1 : 0;
            Operator = newOperator;

            // The password depends on configuration: Blank sets an empty string, Random uses
            // RandomPassword.Generate, and Static copies the configured value; any other setting
            // leaves the password unassigned.
            switch (Configuration.SyncConfig.Current.Options.DefaultPassword) {
                case Configuration.DefaultPassword.Blank:
                    Operator.OperatorPassword = string.Empty;
                    break;
                case Configuration.DefaultPassword.Random:
                    Operator.OperatorPassword = RandomPassword.Generate();
                    break;
                case Configuration.DefaultPassword.Static:
                    Operator.OperatorPassword = Configuration.SyncConfig.Current.Options.StaticPassword;
                    break;
            }

            // As in UpdateOperator, Added is set before the call and replaced by Incomplete if Add
            // throws.
            Validated = Validation.Added;
            try {
                Operator.Add();
            } catch (Exception ex) {
                Validated = Validation.Incomplete;
                _session.LogException("Unable to add operator", ex);
            }
        }
    }
}
