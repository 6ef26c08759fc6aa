/*
 * Holds the admin settings that ReadAdminOptions fills from the config tables and
 * WriteAdminOptions stores back as "1"/"0" flags, numbers and, for PasswordReq, a JSON string.
 * PasswordReq stays null unless stored JSON exists.
 */
using PdbUserManagement;
using System.Runtime.Serialization;

namespace PdbLoginCommon
{
  [DataContract]
	public class PdbAdminOptions
	{
    [DataMember]
    public bool UseStrongPasswords { get; set; }
    [DataMember]
    public bool WeakSecurityCompatible { get; set; }
    [DataMember]
    public bool ManagerCanUncompleteJob { get; set; }
    [DataMember]
    public bool RestrictDeleteJobs { get; set; }
    [DataMember]
    public bool RestrictDeleteAssets { get; set; }
    /// <summary>
    /// Null on a non-master database, where ReadAdminOptions leaves it unset and WriteAdminOptions
    /// skips it; RegionSelectionLimit follows the same rule.
    /// </summary>
    [DataMember]
    public bool? RestrictDbNames { get; set; }
    [DataMember]
    public bool TechnicianCanRemoveAssetFromJob { get; set; }
    [DataMember]
    public bool ManagerCanAdministerUserAccounts { get; set; }
    [DataMember]
    public PDB_PRIVILEGE_LEVEL DefaultPrivilegeLevel { get; set; }
    [DataMember]
    public int? RegionSelectionLimit { get; set; }
    [DataMember]
    public string FieldDbSavePath { get; set; }
    [DataMember]
    public PasswordRequirements PasswordReq { get; set; }

    [DataContract]
    public class PasswordRequirements
    {
      [DataMember]
      public bool RequireMinimumLength { get; set; }
      [DataMember]
      public int MinimumLength { get; set; }
      [DataMember]
      public bool Expire { get; set; }
      [DataMember]
      public int ExpirationDays { get; set; }
      [DataMember]
      public bool PreventReuse { get; set; }
      [DataMember]
      public int PreventReuseDays { get; set; }
      [DataMember]
      public bool RequireUpper { get; set; }
      [DataMember]
      public bool RequireLower { get; set; }
      [DataMember]
      public bool RequireNumeric { get; set; }
      [DataMember]
      public bool RequireSymbol { get; set; }

      /// <summary>
      /// JSON deserialization comes through here, so a rule missing from stored JSON keeps the
      /// strong default rather than false.
      /// </summary>
      public PasswordRequirements() : this( true ) { }
      public PasswordRequirements(bool bUseStrongPasswords)
      {
        RequireMinimumLength = bUseStrongPasswords;
        // Only the flags follow the argument; PasswordRequirements(false) still holds
        // MinimumLength 8 and ExpirationDays 90.
        MinimumLength = 8;
        Expire = bUseStrongPasswords;
        ExpirationDays = 90;
        PreventReuse = bUseStrongPasswords;
        PreventReuseDays = 360;
        RequireUpper = bUseStrongPasswords;
        RequireLower = bUseStrongPasswords;
        RequireNumeric = bUseStrongPasswords;
        RequireSymbol = bUseStrongPasswords;
      }

      /// <summary>
      /// True when any one flag is on, with lengths and days ignored: PasswordRequirements(false)
      /// gives false, RequireSymbol alone gives true.
      /// </summary>
      public bool IsStrongPasswordRequired()
      {
        return RequireMinimumLength ||
               Expire ||
               PreventReuse ||
               RequireUpper ||
               RequireLower ||
               RequireNumeric ||
               RequireSymbol;
      }
    }
  }
}
