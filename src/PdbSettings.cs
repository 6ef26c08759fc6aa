using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using CmnDatabaseExt;
using Newtonsoft.Json.Linq;
using System.Data;
using CmnGeneral;
using PdbUserManagement;
using PdbLoginCommon;

namespace PdbLoginCommon
{
	/// <summary>
	/// Config values live as strings in two tables. PdbConfig holds global settings and tracks
	/// DateModified. PdbConfig_Local holds per-database settings and has no timestamp.
	/// </summary>
	public static class PdbSettings
	{
		public const string PDB_FSR_GUID = "@standard@report";						//Template ID for FSRs
		public const string PDB_HISTORICAL_JOB_GUID = "PowerDB_HIST_JOB";					//GUID used for all jobs which are historical
		public const string PDB_NIS_REGION_GUID = "REGION_NIS______";						//Database region GUID for NIS objects
		public const string PDB_CROSS_REGION_GUID = "REGION_CRS_____";					//Database region GUID for Cross objects

		public const string PDB_SETTING_DATABASE_ID = "Sync database ID";
		public const string PDB_SETTING_DATASET_ID = "Sync dataset ID";


		/// <summary>
		/// Stored under PDB_CFG_DB_TYPE as the integer value (MASTER is 0), so these values must
		/// not be renumbered.
		/// </summary>
		public enum PDB_DB_TYPE
		{
			UNKNOWN = -1,     //Some kind of error
			MASTER,         //the master PowerDB instance - has all characteristics, data, and configs - user accounts can be handled here
			ARCHIVE,        //An archive instance, basically a snapshot of the master instance but without user data and configs
			FIELD,          //A field instance - same as the format of the archive, but can assume it will be in "lite" mode
			DEVELOPMENT,		//A backup of the master, to be used for testing, characteristic testing, and new users
		};

		public const string PDB_CFG_DB_TYPE = "This DB Is Type";                //Database type for sync purposes (PDB_DB_TYPE)
		public const string PDB_CFG_SCHEMA = "PowerDB Schema";                 //DB schema version
		public const string PDB_CFG_USE_PASSWORDS = "Use Passwords";             //Should we enforce user passwords or not
		public const string PDB_CFG_USE_STRONG_PASSWORDS = "Use Strong Passwords";	//Should we enforce strong password requirement or not
		public const string PDB_CFG_PASSWORD_REQUIREMENTS = "Password Requirement";		//JSON string detailing the password requirmements
		public const string PDB_CFG_RESTRICT_DB_NAMES = "Restrict DB Names";				//Should we force users to name their DB's in a certain format or not
		public const string PDB_CFG_FIELD_DB_SAVE_FOLDER = "Field DB Save Folder";			//Folder on the user's computer to look for field DB's to open
		public const string PDB_CFG_REGION_SELECT_LIMIT = "Region Select Limit";			//Max number of regions that a user can select from the Select Job/Region
		public const string PDB_CFG_SYNC_SCHEMA = "PowerDB Sync Schema";					//Sync schema version
		public const string PDB_CFG_PROC_SCHEMA = "Stored Proc Schema";             //Database Stored Procedure schema version
		public const string PDB_CFG_ROBOT_PASSWORD_HASH = "Robot password hash";			//Public password we use for sync users (syncUser, vuUser, etc)
		public const string PDB_CFG_PUBLISH_DESTINATION = "Region pub dest";				//The destination server that regions should be published to
		public const string PDB_CFG_PUBLISHED_REGIONS = "Published regions";				//The list of known requests to the current master server
		public const string PDB_CFG_ACTIVE_REGIONS = "Active regions";					//List of currently active regions within the DB
		public const string PDB_CFG_MASTER_CONNECTION = "Master Connection";				//Connection string to the master database
		public const string PDB_CFG_PRIVATE_KEY = "Private key";						//Private key for decrypting master DB connection string
		public const string PDB_CFG_PUBLIC_KEY = "Public key";						//Public key for encrypting master DB connection string
		public const string PDB_CFG_LOGIN_SETTINGS = "Login Settings";
		public const string PDB_GCFG_SSO_CONFIGURED = "SSO Configured";           //Do we need a SSO or ADFS token from the customer to log into the system
		public const string PDB_CFG_WEAK_SECURITY_COMPAT = "Weak Security Compat";   //Should we allow MD5 or SQL Server hash logins

		//These configs are used for sync/merge purposes
		public const string PDB_CFG_DB_SYNCH_GUID = "SynchGuid";				//The constant guid of the DB (in every configuration of every lineage of the DB repository holder)
		public const string PDB_CFG_DB_PARENTDB_SYNCHGUID = "ParentDbGuid";   //The constant guid of the parent DB (in every configuration of every lineage of the DB repository holder)
		public const string PDB_CFG_SERVERSYNCH_REGIONLOCK_LKUPKEY = "SRLLK";	//The global sync lookup key for the region lock synchronization of the DB
		public const string PDB_CFG_SERVERSYNC_LKUPKEY = "SLLK";				//The global sync lookup key for the all other synchronization of the DB
		public const string PDB_CFG_LOCKDOWN_SYNC_FLG = "LDSF";               //Flag to indicate if the DB is set to prevent sync processing (meant for master or mobile DBs)
		public const string PDB_CFG_SCHEMA_IN_PROGRESS_FLG = "PDBSIPF";       //Flag to indicate that this DB is currently being upgraded - we don't wnat to sync this DB until it is all done
		public const string PDB_CFG_SCHEMA_IN_PROG_DATE_FLG = "PDBSIPF TS";   //The date the schema upgrade was started - used for determining if we should really run another upgrade (i.e. IIS was reset in the middle of our processing)
		public const string PDB_CFG_VERSION_REQUIREMENTS = "Version Requirements";      //Version Requirements for a user to access the system which can be only locked out if they aren't referenced by the DB

		public const string PDB_CFG_DB_GUID = "Db Ident";                   //The DB's GUID generated during the field job creation
		public const string PDB_CFG_DB_PARENT_GUID = "Parent Ident";            //The DB's parent GUID generated during the field job creation
		public const string PDB_CFG_MNGR_UNCOMPLETE = "MngrUncomplete";         //Can the manager "uncomplete" a job
		public const string PDB_CFG_MNGR_EDIT_USER = "MngrEditUsr";           //Can the manager edit users
		public const string PDB_CFG_RESTRICT_DELETE_JOBS = "RestrictJobsDeletion";			//Can a user delete a job - should only really be an option to turn this off if not using sync
		public const string PDB_CFG_RESTRICT_DELETE_ASSETS = "RestrictAssetsDeleti";		//Can a user delete an asset - should only really be an option to turn this off if not using sync
		public const string PDB_CFG_NEW_ACC_DEF_LVL = "New Acc Default Lvl";					//Default privlidge level for new accounts
		public const string PDB_CFG_DATA_FILTER_CRITERIA = "Data Filter Criteria";				//Json formatted string to hold the data filter calcd by DB size - used for sync purposes

		public const string PDB_CFG_SITE_LICENSE = "SiteLicense";     //License Json
		public const string PDB_CFG_SITE_KEY = "SiteKey";         //License Key

		public const string PDB_LCFG_MAIN_SCHEMA_UPGRADED = "Main Schema Upgraded";    //Has the user seen the schema upgrade complete dialog? - this is a single record - we don't want to sync this flag around

		/// <summary>
		/// With no PdbConfig_Local table, all three versions are 0. If the table exists but the
		/// main schema is empty, the batch raises an error, rolls back the caller's transaction and
		/// fails a cast so nothing runs after it. Empty sync or proc versions become 0.
		/// </summary>
		public static void GetSchema( this SqlProcessor processor, out int dbSchema, out int syncSchema, out int procSchema )
		{
			string sql =
				@"
SET @mainSchema = NULL;
SET @syncSchema = NULL;
SET @procSchema = NULL;

IF( EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PdbConfig_Local') )
BEGIN
  DECLARE @sql NVARCHAR(MAX) = N'
    SELECT @mainSchema = ConfigValue
    FROM PdbConfig_Local
    WHERE Name = @mainSchemaName;

    SELECT @syncSchema = ConfigValue
    FROM PdbConfig_Local
    WHERE Name = @syncSchemaName;

    SELECT @procSchema = ConfigValue
    FROM PdbConfig_Local
    WHERE Name = @procSchemaName;
  ';

  EXEC sp_executesql @sql, N'@mainSchemaName NVARCHAR(MAX), @syncSchemaName NVARCHAR(MAX), @procSchemaName NVARCHAR(MAX), @mainSchema NVARCHAR(MAX) OUTPUT, @syncSchema NVARCHAR(MAX) OUTPUT, @procSchema NVARCHAR(MAX) OUTPUT',
                     @mainSchemaName = N'PowerDB Schema', @syncSchemaName = N'PowerDB Sync Schema', @procSchemaName = N'Stored Proc Schema',
                     @mainSchema = @mainSchema OUTPUT, @syncSchema = @syncSchema OUTPUT, @procSchema = @procSchema OUTPUT;

  IF( (@mainSchema IS NULL) OR (LEN(@mainSchema) = 0) )
  BEGIN
    RAISERROR(N'No main schema number has been set!', 18, 0);
    ROLLBACK TRANSACTION;
    SELECT CAST(N'Error to prevent any further database changes' AS INT);
  END;
  IF( (@syncSchema IS NULL) OR (LEN(@syncSchema) = 0) ) SET @syncSchema = N'0';
  IF( (@procSchema IS NULL) OR (LEN(@procSchema) = 0) ) SET @procSchema = N'0';
END
ELSE
BEGIN
  SET @mainSchema = N'0';
  SET @syncSchema = N'0';
  SET @procSchema = N'0';
END;

SELECT 0;
";
			// The output parameters need an explicit size. 64 characters is the largest version
			// text that comes back.
			var mainSchemaParam = DbExtensions.MakeSqlParameter("@mainSchema", "", ParameterDirection.Output).Assign(p => p.Size = 64);
			var syncSchemaParam = DbExtensions.MakeSqlParameter("@syncSchema", "", ParameterDirection.Output).Assign(p => p.Size = 64);
			var procSchemaParam = DbExtensions.MakeSqlParameter("@procSchema", "", ParameterDirection.Output).Assign(p => p.Size = 64);
			// The SELECT 0 gives the query one row, and Single() forces the batch to run so the
			// output parameters get filled.
			processor.SqlQuery<int>(sql, mainSchemaParam, syncSchemaParam, procSchemaParam).Single();

			// Throws FormatException if a stored version is not an integer.
			dbSchema = int.Parse(mainSchemaParam.GetParamValue<string>());
			syncSchema = int.Parse(syncSchemaParam.GetParamValue<string>());
			procSchema = int.Parse(procSchemaParam.GetParamValue<string>());
		}

		public static void SetSchema( this SqlProcessor processor, int dbSchema, int syncSchema, int procSchema )
		{
			// Each value is its own upsert, so a failure part way through can leave the three
			// versions out of step.
			processor.SetLocalSetting( PDB_CFG_SCHEMA, dbSchema.ToString() );
			processor.SetLocalSetting( PDB_CFG_SYNC_SCHEMA, syncSchema.ToString() );
			processor.SetLocalSetting( PDB_CFG_PROC_SCHEMA, procSchema.ToString() );
		}

		public static string GetGlobalSetting(this SqlProcessor processor, string name)
		{
			// Returns null when the name is missing. SingleOrDefault throws if the name appears
			// more than once.
			string[] strings = processor.SqlQuery<string>("SELECT ConfigValue FROM PdbConfig WHERE Name = @p0", name).ToArray();
			return strings.SingleOrDefault();
		}

		public static void SetGlobalSetting(this SqlProcessor processor, string name, string value)
		{
			// This upsert inserts or updates one row per name and stamps DateModified in UTC on
			// both paths.
			processor.ExecuteSqlWithAbort
			(
			  @"MERGE [PdbConfig] AS [targetTable]
        USING (VALUES(@p0, @p1, GETUTCDATE())) AS [valueTable](Name, ConfigValue, DateModified)
        ON ([targetTable].Name = [valueTable].Name)
        WHEN MATCHED THEN
        UPDATE SET ConfigValue = [valueTable].ConfigValue,
                   DateModified = [valueTable].DateModified
        WHEN NOT MATCHED THEN
        INSERT(Name, ConfigValue, DateModified)
        VALUES([valueTable].Name, [valueTable].ConfigValue, [valueTable].DateModified);"
			  , name, value);
		}

		public static string GetLocalSetting( this SqlProcessor processor, string name )
		{
			string[] strings = processor.SqlQuery<string>( "SELECT ConfigValue FROM PdbConfig_Local WHERE Name = @p0", name ).ToArray();
			return strings.SingleOrDefault();
		}

		public static void SetLocalSetting( this SqlProcessor processor, string name, string value )
		{
			// The same upsert as the global one, but the local table has no DateModified column.
			processor.ExecuteSqlWithAbort
			(
				@"MERGE [PdbConfig_Local] AS [targetTable]
        USING (VALUES(@p0, @p1)) AS [valueTable](Name, ConfigValue)
        ON ([targetTable].Name = [valueTable].Name)
        WHEN MATCHED THEN
        UPDATE SET ConfigValue = [valueTable].ConfigValue
        WHEN NOT MATCHED THEN
        INSERT(Name, ConfigValue)
        VALUES([valueTable].Name, [valueTable].ConfigValue);"
				, name, value );
		}

		public static PdbAdminOptions ReadAdminOptions(this SqlProcessor proc)
		{
			PdbAdminOptions options = new PdbAdminOptions();

			string optValue = proc.GetGlobalSetting(PDB_CFG_USE_STRONG_PASSWORDS);	//Should we enforce strong passwords
			// A missing or empty value counts as on. A non-numeric value throws.
			options.UseStrongPasswords = string.IsNullOrEmpty(optValue) || int.Parse(optValue) != 0;

			optValue = proc.GetGlobalSetting(PDB_CFG_WEAK_SECURITY_COMPAT);	//Should we allow weak security logins
			options.WeakSecurityCompatible = string.IsNullOrEmpty(optValue) || int.Parse(optValue) != 0;

			optValue = proc.GetGlobalSetting(PDB_CFG_MNGR_UNCOMPLETE);	//Can managers un complete jobs
			// Manager rights default to off when unset, unlike the security and deletion flags
			// above, which default to on.
			options.ManagerCanUncompleteJob = !string.IsNullOrEmpty(optValue) && int.Parse(optValue) != 0;

			optValue = proc.GetGlobalSetting(PDB_CFG_RESTRICT_DELETE_JOBS);	//Can people delete jobs DB wide
			options.RestrictDeleteJobs = string.IsNullOrEmpty(optValue) || int.Parse(optValue) != 0;

			optValue = proc.GetGlobalSetting(PDB_CFG_RESTRICT_DELETE_ASSETS);	//Can people delete assets DB wide
			options.RestrictDeleteAssets = string.IsNullOrEmpty(optValue) || int.Parse(optValue) != 0;

			// Always on. It is not read from storage and WriteAdminOptions does not save it.
			options.TechnicianCanRemoveAssetFromJob = true;

			optValue = proc.GetGlobalSetting(PDB_CFG_MNGR_EDIT_USER);	//Can managers edit user accounts
			options.ManagerCanAdministerUserAccounts = !string.IsNullOrEmpty(optValue) && int.Parse(optValue) != 0;

			optValue = proc.GetGlobalSetting(PDB_CFG_NEW_ACC_DEF_LVL);	//What is the default user acc priv level
			// Default privilege level 1 when unset.
			options.DefaultPrivilegeLevel = (PDB_PRIVILEGE_LEVEL)(string.IsNullOrEmpty(optValue) ? 1 : int.Parse(optValue));

			// int.Parse throws when the database type setting is missing, so a database without it
			// cannot load options.
			if( int.Parse(proc.GetLocalSetting(PDB_CFG_DB_TYPE)) == (int)PDB_DB_TYPE.MASTER )				//Can only configure these if a master
			{
				optValue = proc.GetLocalSetting(PDB_CFG_RESTRICT_DB_NAMES); //Do we need users to use our db naming system or not
				options.RestrictDbNames = string.IsNullOrEmpty( optValue ) || int.Parse( optValue ) != 0;

				optValue = proc.GetLocalSetting(PDB_CFG_REGION_SELECT_LIMIT); //Max number of regions a user can select
				// With no stored value the limit is 1 region.
				options.RegionSelectionLimit = string.IsNullOrEmpty( optValue ) ? 1 : int.Parse(optValue);
			}
			else
			{
				options.RestrictDbNames = null;
				options.RegionSelectionLimit = null;
			}

			optValue = proc.GetGlobalSetting(PDB_CFG_FIELD_DB_SAVE_FOLDER); //Is there a field DB save location for SD tag generation?
			// An empty string is turned back into null. WriteAdminOptions stores null as "", so
			// the round trip keeps null.
			options.FieldDbSavePath = string.IsNullOrEmpty(optValue) ? null : optValue;

			optValue = proc.GetGlobalSetting(PDB_CFG_PASSWORD_REQUIREMENTS);  //Extended password requirements
			if( !string.IsNullOrEmpty(optValue) )
			{
				// Fields missing from the JSON take the strong defaults from the
				// PasswordRequirements constructor.
				options.PasswordReq = JObject.Parse(optValue).ToObject<PdbAdminOptions.PasswordRequirements>();
			}

			return options;
		}

		public static void WriteAdminOptions(this SqlProcessor proc, PdbAdminOptions cfg)
		{
			proc.SetGlobalSetting(PDB_CFG_USE_STRONG_PASSWORDS, cfg.UseStrongPasswords ? "1" : "0");
			proc.SetGlobalSetting(PDB_CFG_WEAK_SECURITY_COMPAT, cfg.WeakSecurityCompatible ? "1" : "0");

			proc.SetGlobalSetting(PDB_CFG_MNGR_UNCOMPLETE, cfg.ManagerCanUncompleteJob ? "1" : "0");
			proc.SetGlobalSetting(PDB_CFG_RESTRICT_DELETE_JOBS, cfg.RestrictDeleteJobs ? "1" : "0");
			proc.SetGlobalSetting(PDB_CFG_RESTRICT_DELETE_ASSETS, cfg.RestrictDeleteAssets ? "1" : "0");
			proc.SetGlobalSetting(PDB_CFG_MNGR_EDIT_USER, cfg.ManagerCanAdministerUserAccounts ? "1" : "0");
			proc.SetGlobalSetting(PDB_CFG_NEW_ACC_DEF_LVL, ((int)cfg.DefaultPrivilegeLevel).ToString());

			// Throws when the database type setting is missing, the same as in ReadAdminOptions.
			if( int.Parse( proc.GetLocalSetting( PDB_CFG_DB_TYPE ) ) == (int)PDB_DB_TYPE.MASTER )          //Can only configure these if a master
			{
				// Null leaves the existing local value as it is, so writing options read from a
				// non-master database never clears master-only settings.
				if( cfg.RestrictDbNames.HasValue )
				{
					proc.SetLocalSetting( PDB_CFG_RESTRICT_DB_NAMES, cfg.RestrictDbNames.Value ? "1" : "0" );
				}

				if( cfg.RegionSelectionLimit.HasValue )
				{
					proc.SetLocalSetting( PDB_CFG_REGION_SELECT_LIMIT, cfg.RegionSelectionLimit.Value.ToString() );
				}
			}

			proc.SetGlobalSetting(PDB_CFG_FIELD_DB_SAVE_FOLDER, cfg.FieldDbSavePath ?? "");

			if(cfg.PasswordReq != null)
			{
				proc.SetGlobalSetting(PDB_CFG_PASSWORD_REQUIREMENTS, JObject.FromObject(cfg.PasswordReq).ToString());
			}
		}

		/// <summary>
		/// Stored locally, so each database keeps its own provider list.
		/// </summary>
		public static PdbLoginSettings ReadLoginSettings( this SqlProcessor proc )
		{
			PdbLoginSettings cfg;
			string settings = proc.GetLocalSetting( PDB_CFG_LOGIN_SETTINGS );  //Login settings
			if( string.IsNullOrEmpty( settings ) )
			{
				// With no stored settings the flags are false, and UserClaimMapping and
				// LoginProviders are null.
				cfg = new PdbLoginSettings
				{
				};
			}
			else
			{
				cfg = JObject.Parse( settings ).ToObject<PdbLoginSettings>();
			}

			return cfg;
		}

		public static void WriteLoginSettings( this SqlProcessor proc, PdbLoginSettings settings )
		{
			proc.SetLocalSetting( PDB_CFG_LOGIN_SETTINGS, JObject.FromObject( settings ).ToString() );
		}

		public static void SetSchemaInProgressFlag(this SqlProcessor proc, int mainSchema, bool bComplete)
		{
			// Packs the schema and the state into one number. For schema 57, in progress gives
			// 5700 and complete gives 5799. This assumes step values never reach 99 or more.
			int schemaIP = mainSchema * 100 + (bComplete ? 99 : 0);
			// Uses the invariant culture so the timestamp reads back the same on any server
			// locale.
			string schemaIPTime = DateTime.UtcNow.ToString("M/d/yyyy h:mm:ss tt", DateTimeFormatInfo.InvariantInfo);

			// The flag and the timestamp are written separately, so they can disagree if the
			// second write fails.
			proc.SetLocalSetting(PDB_CFG_SCHEMA_IN_PROGRESS_FLG, schemaIP.ToString());
			proc.SetLocalSetting(PDB_CFG_SCHEMA_IN_PROG_DATE_FLG, schemaIPTime);
		}

		public static string MakeGuid()
		{
			// This alphabet has exactly 32 characters. Because 256 is a multiple of 32, byte % 32
			// picks each character with equal chance.
			const string allowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			// 20 random bytes give a 20-character identifier with 5 bits of randomness per
			// character, 100 bits in all.
			byte[] randomBytes = new byte[20];

			rng.GetBytes(randomBytes);

			StringBuilder sb = new StringBuilder(randomBytes.Length);

			for(int i = 0; i < randomBytes.Length; i++)
			{
				sb.Append(allowedChars[randomBytes[i] % 32]);
			}

			return sb.ToString();
		}

		public static bool GuidsAreEqual(this string guidA, string guidB)
		{
			// Two nulls count as equal. A null never equals a non-null.
			return (guidA == guidB) || ((guidA != null) && (guidB != null) && guidA.Equals(guidB, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The hash upper-cases the string so that keys equal under OrdinalIgnoreCase hash alike. A
		/// null key throws NullReferenceException when hashed.
		/// </summary>
		public static IEqualityComparer<string> GuidComparer = new CustomEqualityComparer<string>((g1, g2) => GuidsAreEqual(g1, g2), g => g.ToUpperInvariant().GetHashCode());

		public const string PDB_WILDCARD_GUID = "¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥";								//GUID which means all items/just this item
	}
}
