/*
 * WriteLoginSettings stores PdbLoginSettings whole as JSON in the local "Login Settings" entry and
 * ReadLoginSettings reads it back. An empty entry gives a new object whose mapping and providers
 * are null.
 */
using PdbUserManagement;
using System.Runtime.Serialization;

namespace PdbLoginCommon
{
	public class PdbUserClaimMapping
	{
		public string EmailAddress { get; set; }
		public string UserFullName { get; set; }
		public string GroupMembership { get; set; }
		public string NoAccessGroup { get; set; }
		public string ViewerGroup { get; set; }
		public PDB_PRIVILEGE_LEVEL ViewerPrivLvl { get; set; }
		public string TechnicianGroup { get; set; }
		public PDB_PRIVILEGE_LEVEL TechnicianPrivLvl { get; set; }
		public string ManagerGroup { get; set; }
		public PDB_PRIVILEGE_LEVEL ManagerPrivLvl { get; set; }
		public string AdminGroup { get; set; }
		public PDB_PRIVILEGE_LEVEL AdminPrivLvl { get; set; }

		/// <summary>
		/// Text fields take the incoming value only when it is not null. The four privilege levels
		/// are value types, so they are always overwritten: merging a mapping with only ViewerGroup
		/// set keeps the other names but resets every level. The argument must not be null.
		/// </summary>
		public void Merge( PdbUserClaimMapping mapping )
		{
			this.EmailAddress = mapping.EmailAddress ?? this.EmailAddress;
			this.UserFullName = mapping.UserFullName ?? this.UserFullName;
			this.GroupMembership = mapping.GroupMembership ?? this.GroupMembership;
			this.NoAccessGroup = mapping.NoAccessGroup ?? this.NoAccessGroup;
			this.ViewerGroup = mapping.ViewerGroup ?? this.ViewerGroup;
			this.ViewerPrivLvl = mapping.ViewerPrivLvl;
			this.TechnicianGroup = mapping.TechnicianGroup ?? this.TechnicianGroup;
			this.TechnicianPrivLvl = mapping.TechnicianPrivLvl;
			this.ManagerGroup = mapping.ManagerGroup ?? this.ManagerGroup;
			this.ManagerPrivLvl = mapping.ManagerPrivLvl;
			this.AdminGroup = mapping.AdminGroup ?? this.AdminGroup;
			this.AdminPrivLvl = mapping.AdminPrivLvl;
		}
	}

	[DataContract]
	public class PdbLoginSettings
	{
    [DataMember]
    public bool AutoCreateAccounts { get; set; }

    [DataMember]
    public bool DisablePasswordLoginIfLinked { get; set; }

    [DataMember]
    public PdbUserClaimMapping UserClaimMapping { get; set; }

    [DataMember]
    public PdbExternalLoginProvider[] LoginProviders { get; set; }
  }
}
