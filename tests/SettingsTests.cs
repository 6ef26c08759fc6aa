/*
 * Checks SqlProcessor's settings store and the option objects kept in it. The store holds separate
 * global and local values. The schema version and in-progress flag are packed into settings, and
 * admin options hold master-only fields that depend on the stored database type. Login settings
 * round-trip as JSON, and claim mappings merge. Identifiers are generated and compared without
 * regard to case. Each test builds its own SqlProcessor, and nothing carries between instances
 * (see 237).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CmnDatabaseExt;
using PdbLoginCommon;
using PdbUserManagement;
using Xunit;

namespace PdbLoginCommon.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Stores the enum's integer value as a string in the local database-type setting;
        /// ReadAdminOptions throws without it (194).
        /// </summary>
        private static SqlProcessor MakeDatabase(PdbSettings.PDB_DB_TYPE dbType)
        {
            var processor = new SqlProcessor();
            processor.SetLocalSetting(PdbSettings.PDB_CFG_DB_TYPE, ((int)dbType).ToString());
            return processor;
        }

        [Fact]
        public void GlobalAndLocalSettingsAreKeptApart()
        {
            var processor = new SqlProcessor();
            processor.SetGlobalSetting("Some Setting", "one");
            // Setting names match ignoring case, so this write replaces "one".
            processor.SetGlobalSetting("SOME SETTING", "two");
            // The same name in the local store leaves the global value untouched.
            processor.SetLocalSetting("Some Setting", "local");

            Assert.Equal("two", processor.GetGlobalSetting("Some Setting"));
            Assert.Equal("local", processor.GetLocalSetting("some setting"));
            // Names never written read back as null rather than throwing.
            Assert.Null(processor.GetGlobalSetting("Never Written"));
            Assert.Null(processor.GetLocalSetting("Never Written"));
        }

        [Fact]
        public void SchemaVersionsRoundTrip()
        {
            var processor = new SqlProcessor();
            // With no schema setting stored, GetSchema throws.
            Assert.ThrowsAny<Exception>(() => processor.GetSchema(out _, out _, out _));

            // A bare "57" reads as database schema 57, with sync and proc schemas 0.
            processor.SetLocalSetting(PdbSettings.PDB_CFG_SCHEMA, "57");
            processor.GetSchema(out int dbSchema, out int syncSchema, out int procSchema);
            Assert.Equal((57, 0, 0), (dbSchema, syncSchema, procSchema));

            processor.SetSchema(58, 3, 12);
            processor.GetSchema(out dbSchema, out syncSchema, out procSchema);
            Assert.Equal((58, 3, 12), (dbSchema, syncSchema, procSchema));

            // An empty string is not read as zero; GetSchema throws as it does when the setting is
            // missing.
            processor.SetLocalSetting(PdbSettings.PDB_CFG_SCHEMA, "");
            Assert.ThrowsAny<Exception>(() => processor.GetSchema(out _, out _, out _));
        }

        [Fact]
        public void SchemaInProgressFlagPacksSchemaAndState()
        {
            var processor = new SqlProcessor();
            // The flag is the schema number followed by a two-digit state: 57 with false gives
            // "5700", and 57 with true gives "5799".
            processor.SetSchemaInProgressFlag(57, false);
            Assert.Equal("5700", processor.GetLocalSetting(PdbSettings.PDB_CFG_SCHEMA_IN_PROGRESS_FLG));

            processor.SetSchemaInProgressFlag(57, true);
            Assert.Equal("5799", processor.GetLocalSetting(PdbSettings.PDB_CFG_SCHEMA_IN_PROGRESS_FLG));
            // Setting the flag to true also stores a UTC start time in invariant "M/d/yyyy h:mm:ss
            // tt" form; the test allows up to one minute between the write and the check.
            DateTime started = DateTime.ParseExact(processor.GetLocalSetting(PdbSettings.PDB_CFG_SCHEMA_IN_PROG_DATE_FLG), "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void AdminOptionsRoundTrip()
        {
            var processor = MakeDatabase(PdbSettings.PDB_DB_TYPE.MASTER);
            // Each field here differs from its unset default (see 177–188), so any field lost in
            // the write-then-read cycle makes an assert fail.
            var written = new PdbAdminOptions
            {
                UseStrongPasswords = false,
                WeakSecurityCompatible = false,
                ManagerCanUncompleteJob = true,
                RestrictDeleteJobs = false,
                RestrictDeleteAssets = false,
                ManagerCanAdministerUserAccounts = true,
                DefaultPrivilegeLevel = PDB_PRIVILEGE_LEVEL.MANAGER,
                RestrictDbNames = false,
                RegionSelectionLimit = 5,
                FieldDbSavePath = @"C:\Field",
                PasswordReq = new PdbAdminOptions.PasswordRequirements(false) { RequireMinimumLength = true, MinimumLength = 12 },
            };
            processor.WriteAdminOptions(written);
            PdbAdminOptions read = processor.ReadAdminOptions();

            Assert.False(read.UseStrongPasswords);
            Assert.False(read.WeakSecurityCompatible);
            Assert.True(read.ManagerCanUncompleteJob);
            Assert.False(read.RestrictDeleteJobs);
            Assert.False(read.RestrictDeleteAssets);
            Assert.True(read.ManagerCanAdministerUserAccounts);
            Assert.Equal(PDB_PRIVILEGE_LEVEL.MANAGER, read.DefaultPrivilegeLevel);
            Assert.False(read.RestrictDbNames);
            Assert.Equal(5, read.RegionSelectionLimit);
            Assert.Equal(@"C:\Field", read.FieldDbSavePath);
            Assert.True(read.PasswordReq.RequireMinimumLength);
            Assert.Equal(12, read.PasswordReq.MinimumLength);
            // RequireUpper was never set on an object built with PasswordRequirements(false), and
            // it stays false after the round trip, unlike the defaults a partial JSON gets (209).
            Assert.False(read.PasswordReq.RequireUpper);

            // Null master-only values leave the stored ones as they are.
            processor.WriteAdminOptions(new PdbAdminOptions());
            Assert.Equal(5, processor.ReadAdminOptions().RegionSelectionLimit);
            // FieldDbSavePath is not kept the way the region limit is: writing an empty object
            // leaves it reading null.
            Assert.Null(processor.ReadAdminOptions().FieldDbSavePath);
        }

        [Fact]
        public void AdminOptionsDefaultsWhenUnset()
        {
            PdbAdminOptions read = MakeDatabase(PdbSettings.PDB_DB_TYPE.MASTER).ReadAdminOptions();

            // With nothing stored, every flag falls back to its restrictive value: strong
            // passwords on, deletes restricted, technician privilege, and region limit 1.
            Assert.True(read.UseStrongPasswords);
            Assert.True(read.WeakSecurityCompatible);
            Assert.False(read.ManagerCanUncompleteJob);
            Assert.True(read.RestrictDeleteJobs);
            Assert.True(read.RestrictDeleteAssets);
            Assert.True(read.TechnicianCanRemoveAssetFromJob);
            Assert.False(read.ManagerCanAdministerUserAccounts);
            Assert.Equal(PDB_PRIVILEGE_LEVEL.TECHNICIAN, read.DefaultPrivilegeLevel);
            Assert.True(read.RestrictDbNames);
            Assert.Equal(1, read.RegionSelectionLimit);
            Assert.Null(read.FieldDbSavePath);
            // PasswordReq is null when no requirements JSON is stored.
            Assert.Null(read.PasswordReq);
        }

        [Fact]
        public void MasterOnlySettingsAndStoredRequirements()
        {
            // A processor with no database type fails to read admin options.
            Assert.ThrowsAny<Exception>(() => new SqlProcessor().ReadAdminOptions());

            var field = MakeDatabase(PdbSettings.PDB_DB_TYPE.FIELD);
            // On a field database, WriteAdminOptions does not store the master-only values
            // RestrictDbNames and RegionSelectionLimit.
            field.WriteAdminOptions(new PdbAdminOptions { RestrictDbNames = false, RegionSelectionLimit = 3 });
            Assert.Null(field.GetLocalSetting(PdbSettings.PDB_CFG_REGION_SELECT_LIMIT));
            field.SetLocalSetting(PdbSettings.PDB_CFG_REGION_SELECT_LIMIT, "3");
            PdbAdminOptions read = field.ReadAdminOptions();
            // Even a stored limit of "3" reads as null on a field database, so master-only fields
            // are ignored on read as well as on write.
            Assert.Null(read.RestrictDbNames);
            Assert.Null(read.RegionSelectionLimit);

            // Fields missing from the stored JSON keep their strong defaults.
            field.SetGlobalSetting(PdbSettings.PDB_CFG_PASSWORD_REQUIREMENTS, "{ \"MinimumLength\": 10, \"RequireSymbol\": false }");
            // MinimumLength 10 and RequireSymbol false come from the JSON, while RequireUpper true
            // and PreventReuseDays 360 are defaults. The requirements are read from a global
            // setting even on a field database.
            read = field.ReadAdminOptions();
            Assert.Equal(10, read.PasswordReq.MinimumLength);
            Assert.False(read.PasswordReq.RequireSymbol);
            Assert.True(read.PasswordReq.RequireUpper);
            Assert.Equal(360, read.PasswordReq.PreventReuseDays);
        }

        [Fact]
        public void LoginSettingsRoundTripAsJson()
        {
            var processor = new SqlProcessor();
            // Reading when nothing is stored gives an object with default values, not null or an
            // exception.
            PdbLoginSettings empty = processor.ReadLoginSettings();
            Assert.False(empty.AutoCreateAccounts);
            Assert.Null(empty.UserClaimMapping);
            Assert.Null(empty.LoginProviders);

            processor.WriteLoginSettings(new PdbLoginSettings
            {
                AutoCreateAccounts = true,
                UserClaimMapping = new PdbUserClaimMapping { EmailAddress = "email", AdminGroup = "Admins", AdminPrivLvl = PDB_PRIVILEGE_LEVEL.ADMIN },
                LoginProviders = new[] { new PdbExternalLoginProvider { Protocol = PdbExternalLoginProvider.ProviderProtocol.OIDC, Name = "Corp", ClientID = "id", ClientSecret = "secret" } },
            });
            PdbLoginSettings read = processor.ReadLoginSettings();

            Assert.True(read.AutoCreateAccounts);
            // DisablePasswordLoginIfLinked was not set, so it reads back false.
            Assert.False(read.DisablePasswordLoginIfLinked);
            Assert.Equal("Admins", read.UserClaimMapping.AdminGroup);
            Assert.Equal(PDB_PRIVILEGE_LEVEL.ADMIN, read.UserClaimMapping.AdminPrivLvl);
            // The provider array survives the JSON round trip with one entry, and its protocol and
            // secret are unchanged.
            var provider = Assert.Single(read.LoginProviders);
            Assert.Equal(PdbExternalLoginProvider.ProviderProtocol.OIDC, provider.Protocol);
            Assert.Equal("secret", provider.ClientSecret);
            // A second processor sees nothing of the first one's writes, so each instance has its
            // own store.
            Assert.Null(new SqlProcessor().GetGlobalSetting(PdbSettings.PDB_CFG_LOGIN_SETTINGS));
        }

        [Fact]
        public void ClaimMappingMergeKeepsCurrentStringsForNulls()
        {
            var mapping = new PdbUserClaimMapping { EmailAddress = "email", ViewerGroup = "Viewers", ViewerPrivLvl = PDB_PRIVILEGE_LEVEL.TECHNICIAN };
            // Non-null strings in the argument replace current ones ("email" becomes "mail"), and
            // null strings keep the current value ("Viewers").
            mapping.Merge(new PdbUserClaimMapping { EmailAddress = "mail", AdminGroup = "Admins" });

            Assert.Equal("mail", mapping.EmailAddress);
            Assert.Equal("Viewers", mapping.ViewerGroup);
            Assert.Equal("Admins", mapping.AdminGroup);
            // Privilege levels do not follow the null rule: TECHNICIAN is replaced by VIEWER even
            // though the argument set no viewer level.
            Assert.Equal(PDB_PRIVILEGE_LEVEL.VIEWER, mapping.ViewerPrivLvl);
        }

        [Fact]
        public void IdentifiersAreMadeAndCompared()
        {
            string guid = PdbSettings.MakeGuid();
            // A generated identifier is 20 characters from the base32 alphabet, uppercase A–Z and
            // 2–7, and two calls give different values.
            Assert.Matches("^[A-Z2-7]{20}$", guid);
            Assert.NotEqual(guid, PdbSettings.MakeGuid());

            // Comparison ignores case, two nulls are equal, and null never equals a value.
            Assert.True(guid.GuidsAreEqual(guid.ToLowerInvariant()));
            Assert.True(((string)null).GuidsAreEqual(null));
            Assert.False(guid.GuidsAreEqual(null));
            Assert.False(guid.GuidsAreEqual(PdbSettings.MakeGuid()));

            // GuidComparer also ignores case, so the set finds the lowercase form but not a
            // different string.
            var set = new HashSet<string>(PdbSettings.GuidComparer) { "REGION_NIS______" };
            Assert.Contains("region_nis______", set);
            Assert.DoesNotContain("REGION_CRS_____", set);
        }
    }
}
