/*
 * Describes one external identity provider; an array of these forms
 * PdbLoginSettings.LoginProviders and is saved with it as JSON.
 */
using System.Runtime.Serialization;

namespace PdbLoginCommon
{
  [DataContract]
  public class PdbExternalLoginProvider
  {
		/// <summary>
		/// Saved by number by default, so reordering members changes what stored settings mean.
		/// </summary>
		public enum ProviderProtocol
		{
		  WsFederation,
      SAML,
      OIDC,
    }

		[DataMember]
		public ProviderProtocol Protocol { get; set; }

		[DataMember]
    public string Name { get; set; }

		[DataMember]
    public string MetadataUrl { get; set; }

		[DataMember]
    public string Realm { get; set; }

		[DataMember]
    public string ServiceProviderEntityID { get; set; }

		[DataMember]
    public string IdentityProviderEntityID { get; set; }

		[DataMember]
    public string ClientID { get; set; }

		[DataMember]
    public string ClientSecret { get; set; }
	}
}
