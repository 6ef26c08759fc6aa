/*
 * Runs the settings and account code once. It marks the database as a master, writes the schema
 * versions and the admin options, and reads both back. It then creates an account, prints its
 * stored and clear user name, and checks a right and a wrong password against the stored hash.
 */
using System;
using CmnDatabaseExt;
using PdbLoginCommon;
using PdbUserManagement;
using static PdbLoginCommon.PdbUserManagement;

// SqlProcessor is the in-memory stand-in for the SQL Server database.
SqlProcessor processor = new SqlProcessor();
processor.SetLocalSetting(PdbSettings.PDB_CFG_DB_TYPE, ((int)PdbSettings.PDB_DB_TYPE.MASTER).ToString());

processor.SetSchema(57, 3, 12);
processor.GetSchema(out int dbSchema, out int syncSchema, out int procSchema);
Console.WriteLine($"Schema versions: main {dbSchema}, sync {syncSchema}, procedures {procSchema}");

processor.WriteAdminOptions(new PdbAdminOptions
{
    UseStrongPasswords = true,
    DefaultPrivilegeLevel = PDB_PRIVILEGE_LEVEL.MANAGER,
    RegionSelectionLimit = 5,
    PasswordReq = new PdbAdminOptions.PasswordRequirements(true) { MinimumLength = 10 },
});
PdbAdminOptions options = processor.ReadAdminOptions();
Console.WriteLine($"Admin options: strong passwords {options.UseStrongPasswords}, default level {options.DefaultPrivilegeLevel}, region limit {options.RegionSelectionLimit}, minimum length {options.PasswordReq.MinimumLength}");

PdbUserAccountEnhSecurityUpgrade account = new PdbUserAccountEnhSecurityUpgrade { UserNameClearText = "Alice", FullNameClearText = "Alice Smith" };
// The tests expect the clear name to read back lower-cased, so "Alice" prints as "alice".
Console.WriteLine($"User name stored as {account.UserName}, reads back as {account.UserNameClearText}; full name {account.FullNameClearText}");

account.SetLocalAccountPassword("Correct#Horse7", false);
// The candidate hash must use the same name the account hashes with, so it takes the name read
// back from the account.
Console.WriteLine($"Right password accepted: {account.ValidateLocalAccountPasswordHash(MakePasswordHash(account.UserNameClearText, "Correct#Horse7"))}");
Console.WriteLine($"Wrong password accepted: {account.ValidateLocalAccountPasswordHash(MakePasswordHash(account.UserNameClearText, "Wrong#Horse7"))}");
