/*
 * Checks profile loading and member validation against a live directory, with each test writing
 * the sample config first and building a fresh Operators that Dispose tears down again.
 * Profile.Start runs the group query and fills Members, which the tests read through the profile's
 * indexer and through a private Enabled flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AdSyncService.Configuration;
using AdSyncService.Operators;
using Xunit;

namespace AdSyncService.Tests
{
    /// <summary>
    /// Runs against the Samba directory that tests/ad/samba.sh serves, with the shipped sample config.
    /// </summary>
    public class DirectoryTests : IDisposable
    {
        private const string Staff = "CN=Staff,CN=Users,DC=example,DC=test";
        private static readonly string Sample = File.ReadAllText(
            Path.Combine(Path.GetDirectoryName(typeof(DirectoryTests).Assembly.Location), "SyncConfig.xml"));

        private readonly Operators.Operators _op;

        public DirectoryTests()
        {
            TestSupport.WriteConfig(Sample);
            _op = new Operators.Operators();
        }

        public void Dispose()
        {
            _op.Dispose();
            TestSupport.RemoveConfig();
        }

        private static bool Enabled(Member member)
        {
            // Enabled is non-public, so reflection reads it; renaming that property breaks these
            // tests at run time, not at compile time.
            return (bool)typeof(Member).GetProperty("Enabled", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(member);
        }

        [Fact]
        public void StaffLoadsItsMembers()
        {
            Profile profile = new Profile("Staff", Staff).Start();

            Assert.Equal(new[] { "alice", "bob", "carol" }, profile.Members.Select(m => m.Name).OrderBy(n => n));
            // Looking up "ALICE" finds alice, so the profile's indexer must match names without
            // regard to case.
            Assert.Equal("alice@example.test", profile["ALICE"].Email);
            Assert.Null(profile["carol"].Email);
            Assert.True(Enabled(profile["alice"]));
            Assert.False(Enabled(profile["bob"]));
        }

        [Fact]
        public void MemberWithoutAccountNameIsLeftOut()
        {
            string log = TestSupport.StartLog();
            // This widens the group filter to any object in the group, so entries without an
            // account name come back, and the test expects them dropped and logged rather than
            // loaded.
            TestSupport.WriteConfig(Sample.Replace("(&amp;(objectClass=user)(memberOf={0}))", "(memberOf={0})"));

            Profile profile = new Profile("Contractors", "CN=Contractors,CN=Users,DC=example,DC=test").Start();

            Assert.Empty(profile.Members);
            Assert.Contains("Member does not have property sAMAccountName", File.ReadAllText(log));
        }

        [Fact]
        public void StartLoadsNothingAfterDispose()
        {
            // After the Operators is disposed, Start must return a profile with no members instead
            // of querying the directory.
            _op.Dispose();

            Assert.Empty(new Profile("Staff", Staff).Start().Members);
        }

        [Fact]
        public void ValidationWithoutTheAccessControlSystemLeavesMembersIncomplete()
        {
            var profiles = new List<Profile> { new Profile("Staff", Staff).Start() };

            foreach (Member member in profiles[0].Members)
            {
                member.ValidateAsOperator();
            }

            // Each of the three Staff members must end Incomplete, because validation cannot reach
            // the access-control system, so nothing counts as Added.
            Assert.Equal(3, profiles.TotalValidationResult(Validation.Incomplete));
            Assert.Equal(0, profiles.TotalValidationResult(Validation.Added));
        }
    }
}
