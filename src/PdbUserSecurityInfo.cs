using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PdbLoginCommon
{
    /// <summary>
    /// Kept as XML in PdbUserAccountEnhSecurityUpgrade.SecurityInfoStr. The data-contract
    /// serializer runs no constructor, so a list missing from XML stored by an earlier version
    /// reads back as null.
    /// </summary>
    [DataContract]
    public class PdbUserSecurityInfo
    {
        [DataMember]
        public bool WeakSecurityCompatible { get; set; }

        [DataMember]
        public string PasswordHash { get; set; }

        /// <summary>
        /// Newest first, in the same order as PreviousPasswordEndTimes.
        /// </summary>
        [DataMember]
        public List<string> PreviousPasswordHashes { get; set; } = new List<string>();

        [DataMember]
        public List<DateTime> PreviousPasswordEndTimes { get; set; } = new List<DateTime>();

        [DataMember]
        public string SignatureKey { get; set; }

        [DataMember]
        public DateTime? SignatureKeyCreationTime { get; set; }

        [DataMember]
        public List<PdbExternalLogin> ExternalLogins { get; set; } = new List<PdbExternalLogin>();
    }
}
