/*
 * Tests the account classes with xUnit: field encryption and read-back, length caps, the bit and
 * flag columns, local passwords kept as hashes with history, the password rules, the move from
 * legacy clear-text columns to hashes, external logins and the signing key. Most tests read
 * results through Copy, which rebuilds an account from only its stored UserName and
 * SecurityInfoStr. Those tests therefore check what survives in the stored columns, not just
 * in-memory state. Older stored XML is imitated by editing the SecurityInfoStr element tree before
 * an account reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PdbLoginCommon;
using Xunit;
using static PdbLoginCommon.PdbUserManagement;

namespace PdbLoginCommon.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// The default name is lower-case, so hashes the tests build with MakePasswordHash("alice",
        /// ...) use the same name as the account.
        /// </summary>
        private static PdbUserAccountEnhSecurityUpgrade MakeAccount(string userName = "alice")
        {
            return new PdbUserAccountEnhSecurityUpgrade { UserNameClearText = userName, FullNameClearText = "Alice Smith" };
        }

        private static PdbUserAccountEnhSecurityUpgrade Copy(PdbUserAccountEnhSecurityUpgrade account)
        {
            // Only these two stored columns carry over and any other state of the source is
            // dropped, so anything read from the copy must have been persisted in them.
            return new PdbUserAccountEnhSecurityUpgrade { UserName = account.UserName, SecurityInfoStr = account.SecurityInfoStr };
        }

        [Fact]
        public void AccountFieldsAreStoredEncryptedAndReadBack()
        {
            var account = new PdbUserAccountBasic
            {
                UserNameClearText = "Alice",
                FullNameClearText = "Jürgen ｱｲｳ",
                DescriptionClearText = "Field technician, north region",
                PhoneNoClearText = "+1 555 0100",
                EmailClearText = new string('e', 150) + "@example.com",
                CustomInfo1ClearText = "",
                CustomInfo2ClearText = "two",
                CustomInfo3ClearText = "three",
                AdSidClearText = "S-1-5-21-3623811015-3361044348-30300820-1013",
            };

            // The user name reads back lower-cased. The other fields keep their case and
            // characters, including non-ASCII text and a 162-character e-mail address that is not
            // cut.
            Assert.Equal("alice", account.UserNameClearText);
            Assert.Equal("Jürgen ｱｲｳ", account.FullNameClearText);
            Assert.Equal("Field technician, north region", account.DescriptionClearText);
            Assert.Equal("+1 555 0100", account.PhoneNoClearText);
            Assert.Equal(new string('e', 150) + "@example.com", account.EmailClearText);
            Assert.Equal("", account.CustomInfo1ClearText);
            Assert.Equal("two", account.CustomInfo2ClearText);
            Assert.Equal("three", account.CustomInfo3ClearText);
            Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1013", account.AdSidClearText);
            // DoesNotContain compares each stored value whole against the clear texts; it does not
            // search inside it.
            foreach (string stored in new[] { account.UserName, account.FullName, account.Description, account.PhoneNo, account.Email, account.CustomInfo2, account.AdSid })
                Assert.DoesNotContain(stored, new[] { "alice", "Jürgen ｱｲｳ", "two", "+1 555 0100" });
            // Even an empty text is expected to be stored as a non-empty encrypted value.
            Assert.NotEqual("", account.CustomInfo1);

            // The same name encrypts the same way whatever its case.
            Assert.Equal(account.UserName, new PdbUserAccountBasic { UserNameClearText = "ALICE" }.UserName);
            // The expected 80 is one 60-byte block of Rsa_EncryptString output: 60 / 3 * 4 = 80
            // base64 characters.
            Assert.Equal(80, account.UserName.Length);

            // Setting null is expected to clear both the stored and the clear-text form rather
            // than store an encrypted empty value.
            account.EmailClearText = null;
            Assert.Null(account.Email);
            Assert.Null(account.EmailClearText);
        }

        [Fact]
        public void CappedFieldsAreCut()
        {
            var account = new PdbUserAccountBasic
            {
                UserNameClearText = new string('N', 30),
                FullNameClearText = new string('f', 50),
                DescriptionClearText = new string('d', 45),
                AdSidClearText = new string('s', 60),
            };

            // Each field is cut to its cap: user name 20 (also lower-cased, so 30 'N' read back as
            // 20 'n'), full name and description 40, AD SID 50.
            Assert.Equal(new string('n', 20), account.UserNameClearText);
            Assert.Equal(new string('f', 40), account.FullNameClearText);
            Assert.Equal(new string('d', 40), account.DescriptionClearText);
            Assert.Equal(new string('s', 50), account.AdSidClearText);
        }

        [Fact]
        public void FeatureSwitchesAndFlagsShareTheirColumns()
        {
            // Each switch owns one bit, in this order.
            string[] switches = { "OnlyOwnJobs", "HideAssetTree", "HideAddressBook", "RestrictJobProperties", "RestrictToRegion", "IsViewerAccount", "EnableCompliance" };
            // Setting one switch alone must give exactly 1 << bit in FeatureMask and leave every
            // other switch reading false. For EnableCompliance, the seventh switch, that is 1 << 6
            // = 64.
            for (int bit = 0; bit < switches.Length; bit++)
            {
                var single = new PdbUserAccountBasic();
                typeof(PdbUserAccountBasic).GetProperty(switches[bit]).SetValue(single, true);
                Assert.Equal(1 << bit, single.FeatureMask);
                foreach (string name in switches)
                    Assert.Equal(name == switches[bit], (bool)typeof(PdbUserAccountBasic).GetProperty(name).GetValue(single));
            }

            var account = new PdbUserAccountBasic();
            account.OnlyOwnJobs = true;
            account.EnableCompliance = true;
            account.OnlyOwnJobs = false;
            // Bits are set and cleared independently: setting bits 0 and 6, then clearing bit 0,
            // leaves 64.
            Assert.Equal(64, account.FeatureMask);

            account.UserMustChangePassword = true;
            account.UserCannotChangePassword = false;
            account.IsAccountDisabled = true;
            // The boolean properties write 1 or 0 into the integer flag columns behind them.
            Assert.Equal(1, account.bUserMustChange);
            Assert.Equal(0, account.bUserCannotChange);
            Assert.Equal(1, account.bAccountDisabled);
        }

        [Fact]
        public void LocalPasswordIsKeptAsHashWithHistory()
        {
            var account = MakeAccount();
            // The flag is set first so the test can show that setting a new local password clears
            // it.
            account.bUserMustChange = 1;
            account.SetLocalAccountPassword("First#Pass1", false);
            account.SetLocalAccountPassword("Second#Pass2", false);

            // Only the newest password validates; the replaced one fails here, though it stays in
            // the history.
            Assert.True(account.ValidateLocalAccountPasswordHash(MakePasswordHash("alice", "Second#Pass2")));
            Assert.False(account.ValidateLocalAccountPasswordHash(MakePasswordHash("alice", "First#Pass1")));
            Assert.Equal(MakePasswordHash("alice", "Second#Pass2"), account.GetLocalAccountPasswordHash());
            Assert.False(account.UserMustChangePassword);
            Assert.NotNull(account.PswdChngDate);

            // The history is read from a copy, so it must come from SecurityInfoStr. It is newest
            // first and includes the current hash.
            var history = Copy(account).GetLocalAccountPasswordHistory().ToArray();
            Assert.Equal(new[] { MakePasswordHash("alice", "Second#Pass2"), MakePasswordHash("alice", "First#Pass1") }, history.Select(h => h.Item1));
            // The replaced password's recorded time is expected to be recent, within a minute of
            // now.
            Assert.True(DateTime.UtcNow - history[1].Item2 < TimeSpan.FromMinutes(1));

            // With weak security off the legacy columns are wiped.
            Assert.Equal("", account.PrevPasswrd1);
            Assert.NotEqual("Second#Pass2", Rsa_DecryptString(account.Passwrd));
        }

        [Fact]
        public void WeakSecurityShiftsLegacyColumnsUntilAHashIsSet()
        {
            var account = MakeAccount();
            // A new account has no password at all, so its history is null rather than empty.
            Assert.Null(account.GetLocalAccountPasswordHistory());

            // With weak security each clear password is stored RSA-encrypted in Passwrd and the
            // older ones shift down one column. After three sets the third previous column is
            // still null.
            account.SetLocalAccountPassword("one", true);
            account.SetLocalAccountPassword("two", true);
            account.SetLocalAccountPassword("three", true);
            Assert.Equal("three", Rsa_DecryptString(account.Passwrd));
            Assert.Equal("two", Rsa_DecryptString(account.PrevPasswrd1));
            Assert.Equal("one", Rsa_DecryptString(account.PrevPasswrd2));
            Assert.Null(account.PrevPasswrd3);

            string hash = MakePasswordHash("alice", "four");
            account.SetLocalAccountPasswordHash(hash);
            Assert.True(account.ValidateLocalAccountPasswordHash(hash));
            // Setting a hash ends the legacy mode. The test expects four history entries (the new
            // hash and the three legacy passwords) and the legacy columns no longer holding clear
            // passwords.
            Assert.Equal(4, account.GetLocalAccountPasswordHistory().Count());
            Assert.Equal("", account.PrevPasswrd1);
            Assert.NotEqual("three", Rsa_DecryptString(account.Passwrd));
        }

        [Fact]
        public void PasswordDeficiencyNamesTheFirstBrokenRule()
        {
            var options = new PdbAdminOptions { UseStrongPasswords = true };
            var account = MakeAccount();
            account.SetLocalAccountPassword("Old#Pass123", false);
            var history = account.GetLocalAccountPasswordHistory();

            // The rules run in order and the first failure wins. "short" fails on length first,
            // the default minimum being 8 with strong passwords on. "alllowercase1!" passes length
            // and fails on the missing upper-case letter.
            Assert.Contains("8 characters", GetPasswordDeficiency(options, "short", "alice", "Alice Smith", history));
            Assert.Contains("upper-case", GetPasswordDeficiency(options, "alllowercase1!", "alice", "Alice Smith", history));
            Assert.Contains("lower-case", GetPasswordDeficiency(options, "ALLUPPER1!", "alice", null, history));
            Assert.Contains("digit", GetPasswordDeficiency(options, "NoDigits!!", "alice", null, history));
            Assert.Contains("symbol", GetPasswordDeficiency(options, "NoSymbol12", "alice", null, history));
            // These pass every character rule but contain the user name, compared without case, or
            // the full name. A null or empty full name is skipped.
            Assert.Contains("name", GetPasswordDeficiency(options, "xALICE#2024", "alice", "", history));
            Assert.Contains("name", GetPasswordDeficiency(options, "Alice Smith#1", "bob", "Alice Smith", history));
            // The current password's hash is in the history with a recent time, so reusing it is
            // refused. With a null history the same password passes.
            Assert.Contains("used", GetPasswordDeficiency(options, "Old#Pass123", "alice", "Alice Smith", history));
            Assert.Null(GetPasswordDeficiency(options, "Old#Pass123", "alice", "Alice Smith", null));
            Assert.Null(GetPasswordDeficiency(options, "N3w#Strong!", "alice", "Alice Smith", history));

            // Without strong passwords no rule is on, and the user's name may be used.
            Assert.Null(GetPasswordDeficiency(new PdbAdminOptions(), "alice", "alice", null, history));
            // Stored requirements win over UseStrongPasswords.
            var stored = new PdbAdminOptions { PasswordReq = new PdbAdminOptions.PasswordRequirements(false) { RequireNumeric = true } };
            // A non-null PasswordReq is used as it stands, so its one enabled rule still rejects
            // "abc" for having no digit.
            Assert.Contains("digit", GetPasswordDeficiency(stored, "abc", "alice", null, null));
            Assert.False(new PdbAdminOptions.PasswordRequirements(false).IsStrongPasswordRequired());
            // The parameterless constructor is expected to turn the symbol rule on.
            Assert.True(new PdbAdminOptions.PasswordRequirements().RequireSymbol);
        }

        [Fact]
        public void ApplyPasswordRequirementsMarksWeakPasswordsAndUpgrades()
        {
            var account = MakeAccount();
            account.SetLocalAccountPassword("abc", true);
            var options = new PdbAdminOptions { UseStrongPasswords = true, WeakSecurityCompatible = true };

            // With WeakSecurityCompatible on, a weak legacy password only marks the account for a
            // change. The call returns true for that, then false on a second call, and the clear
            // password stays in Passwrd.
            Assert.True(account.ApplyPasswordRequirements(options));
            Assert.True(account.UserMustChangePassword);
            Assert.False(account.ApplyPasswordRequirements(options));
            Assert.Equal("abc", Rsa_DecryptString(account.Passwrd));

            options.WeakSecurityCompatible = false;
            // With compatibility off the legacy password becomes a hash of the same text. The old
            // password still validates, the history holds just that hash, the must-change mark
            // stays, and a further call changes nothing.
            Assert.True(account.ApplyPasswordRequirements(options));
            Assert.NotEqual("abc", Rsa_DecryptString(account.Passwrd));
            Assert.True(account.ValidateLocalAccountPasswordHash(MakePasswordHash("alice", "abc")));
            Assert.Single(account.GetLocalAccountPasswordHistory());
            Assert.True(account.UserMustChangePassword);
            Assert.False(account.ApplyPasswordRequirements(options));

            // A strong legacy password is left alone.
            var strong = MakeAccount();
            strong.SetLocalAccountPassword("Str0ng#Pass", true);
            // No change is reported and the account is not marked.
            Assert.False(strong.ApplyPasswordRequirements(new PdbAdminOptions { UseStrongPasswords = true, WeakSecurityCompatible = true }));
            Assert.False(strong.UserMustChangePassword);
        }

        [Fact]
        public void ExternalLoginsAreAddedUpdatedAndRemoved()
        {
            var account = MakeAccount();
            account.AddExternalLogin(new PdbExternalLogin { Authority = "https://idp", Subject = "42", DisplayName = "Old" });
            account.AddExternalLogin(new PdbExternalLogin { Authority = "https://idp", Subject = "42", DisplayName = "New" });
            account.AddExternalLogin(new PdbExternalLogin { Authority = "https://idp", Subject = "43", DisplayName = "Other" });

            var copy = Copy(account);
            // A second login with the same Authority and Subject replaces the first in place, so
            // "New" keeps the first position and only two entries remain.
            Assert.Equal(new[] { "New", "Other" }, copy.GetExternalLogins().Select(l => l.DisplayName));

            copy.RemoveExternalLogin("https://idp", "42");
            // Removing a pair that is not present changes nothing.
            copy.RemoveExternalLogin("https://idp", "99");
            Assert.Equal("43", Assert.Single(copy.GetExternalLogins()).Subject);

            // SetExternalLogins replaces the whole list and null stores an empty one; both results
            // are checked on a fresh copy.
            copy.SetExternalLogins(new[] { new PdbExternalLogin { Authority = "a", Subject = "b" }, new PdbExternalLogin { Authority = "c", Subject = "d" } });
            Assert.Equal(2, Copy(copy).GetExternalLogins().Count);
            copy.SetExternalLogins(null);
            Assert.Empty(Copy(copy).GetExternalLogins());
        }

        [Fact]
        public void UpdateSecurityInfoCreatesTheSigningKeyOnce()
        {
            var account = MakeAccount();
            account.SetLocalAccountPassword("First#Pass1", false);
            account.SetLocalAccountPassword("Second#Pass2", false);

            // The first call creates the signing key and reports the change. A copy of the updated
            // record needs nothing more, so its call returns false.
            Assert.True(account.UpdateSecurityInfo());
            var copy = Copy(account);
            Assert.False(copy.UpdateSecurityInfo());

            string key = copy.GetSigningKey();
            // The key is a T-SQL binary constant of 32 bytes, 64 hex digits, and the copy reads
            // the same key as the original.
            Assert.Matches("^0x[0-9A-F]{64}$", key);
            Assert.Equal(key, account.GetSigningKey());
            // GetSigningKey(true) appends, comma-separated, the current hash and the previous
            // hashes that are still recent.
            Assert.Equal(string.Join(",", key, MakePasswordHash("alice", "Second#Pass2"), MakePasswordHash("alice", "First#Pass1")), copy.GetSigningKey(true));

            // An old hash retired more than 14 days ago is left out.
            XElement info = XElement.Parse(copy.SecurityInfoStr);
            // The first stored end time is moved 20 days back, and the expected list then loses
            // First#Pass1's hash.
            info.Elements().Single(e => e.Name.LocalName == "PreviousPasswordEndTimes").Elements().First().Value = DateTime.UtcNow.AddDays(-20).ToString("o");
            copy.SecurityInfoStr = info.ToString();
            Assert.Equal(string.Join(",", key, MakePasswordHash("alice", "Second#Pass2")), copy.GetSigningKey(true));
        }

        [Fact]
        public void UpdateSecurityInfoRebuildsMissingEndTimesAndRefusesCorruptHistory()
        {
            var account = MakeAccount();
            account.SetLocalAccountPassword("First#Pass1", false);
            account.SetLocalAccountPassword("Second#Pass2", false);
            account.SetLocalAccountPassword("Third#Pass3", false);
            account.UpdateSecurityInfo();

            // Stored by an earlier version, without end times.
            XElement info = XElement.Parse(account.SecurityInfoStr);
            // With the whole list removed, UpdateSecurityInfo is expected to rebuild it, report a
            // change and keep all three hashes in the history.
            info.Elements().Single(e => e.Name.LocalName == "PreviousPasswordEndTimes").Remove();
            var upgraded = new PdbUserAccountEnhSecurityUpgrade { SecurityInfoStr = info.ToString() };
            Assert.True(upgraded.UpdateSecurityInfo());
            Assert.Equal(3, upgraded.GetLocalAccountPasswordHistory().Count());

            // Some but not all end times.
            info = XElement.Parse(account.SecurityInfoStr);
            // Dropping one end time leaves fewer times than hashes, and the test expects an
            // exception whose message says the data is corrupt.
            info.Elements().Single(e => e.Name.LocalName == "PreviousPasswordEndTimes").Elements().First().Remove();
            var corrupt = new PdbUserAccountEnhSecurityUpgrade { SecurityInfoStr = info.ToString() };
            Assert.Contains("corrupt", Assert.ThrowsAny<Exception>(() => corrupt.UpdateSecurityInfo()).Message);
        }
    }
}
