using System.Runtime.Serialization;

namespace PdbLoginCommon
{
    /// <summary>
    /// An external login on an account; Authority and Subject together identify it.
    /// </summary>
    [DataContract]
    public class PdbExternalLogin
    {
        [DataMember]
        public string Authority { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
