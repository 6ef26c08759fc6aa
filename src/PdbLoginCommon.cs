/*
 * Defines the stored user account record and the security logic attached to it.
 * PdbUserAccountBasic maps a PdbUserAccount row. It keeps the name, description, contact and
 * directory-id columns encrypted behind clear-text wrapper properties, and exposes option flags
 * through nullable ints and FeatureMask bits. PdbUserAccountEnhSecurityUpgrade adds an XML column
 * that holds a serialized PdbUserSecurityInfo: the password hash, its history with end times, a
 * signing key and external logins. Its methods read that XML into a fresh object with
 * GetSecurityInfo, change it, and write it back with SetSecurityInfo. SetSecurityInfo also blanks
 * the legacy password columns whenever weak security compatibility is off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Xml.Linq;
using log4net.Config;
using log4net.Core;

using CmnDatabaseExt;
using DbExtensions = CmnDatabaseExt.DbExtensions;

using CmnGeneral;
using Xml = CmnGeneral.XmlExtensions;
using static PdbLoginCommon.PdbUserManagement;

namespace PdbLoginCommon
{
    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization. Passwrd, the
    /// previous password columns, the audit dates and LockInfo stay out of it, and the NotMapped
    /// clear-text wrappers have no column of their own.
    /// </summary>
    [Table("PdbUserAccount")]
    [DataContract]
    public class PdbUserAccountBasic
    {
        [Key, StringLength(20)]
        [DataMember]
        public string               UserGUID        { get; set; }

        //////////////////////////////////////////
        // Account name encrypted using RSA.
        // MAX can be ascii/utf8-encoded as 20 chars ascii,
        // or unicode as ~10 chars

        public const int                            MAX_USERNAME_ASCII_ENCRYPTED_LEN = 20;
        public const int                            MAX_USERNAME_UNICODE_ENCRYPTED_LEN = 9; // (SELECT LEN(dbo.PdbAesEncrypt(N'123456789ｱｲｳｴｵｶｷｸｹ')))
        /// <summary>
        /// Holds the encrypted user name; read and assign the readable value through
        /// UserNameClearText.
        /// </summary>
        [StringLength(80)]
        [DataMember]
        public string           UserName        { get; set; }
        [NotMapped]
        public string           UserNameClearText
        {
            get
            {
                // Decrypts on every read; a null column gives null instead of a decryption call.
                return (UserName == null) ? null : Rsa_DecryptString(UserName);
            }
            set
            {
                if (value == null)
                    UserName = null;
                else
                {
                    // Input longer than 20 characters is cut to its first 20, so a 25-character
                    // name loses its last five. The value is also lower-cased before encryption,
                    // so the clear text read back can differ from what was assigned, and the flag
                    // passed here is always true.
                    if (value.Length > MAX_USERNAME_ASCII_ENCRYPTED_LEN)
                        value = value.Substring(0, MAX_USERNAME_ASCII_ENCRYPTED_LEN);   // no more than the max, to prevent too-long encoding
                    UserName = Rsa_EncryptString(value.ToLowerInvariant(), true);
                }
            }
        }

        public const int                            MAX_FULLNAME_ASCII_ENCRYPTED_LEN = 40;
        public const int                            MAX_FULLNAME_UNICODE_ENCRYPTED_LEN = 19; // (SELECT LEN(dbo.PdbAesEncrypt(N'1234567890123ｱｲｳｴｵｶｷｸｹ')))
        [StringLength(160)]
        [DataMember]
        public string           FullName        { get; set; }
        [NotMapped]
        public string           FullNameClearText
        {
            get
            {
                return (FullName == null) ? null : Rsa_DecryptString(FullName);
            }
            set
            {
                if (value == null)
                    FullName = null;
                else
                {
                    // Longer input is cut to 40 characters, and the flag is true only when the
                    // remaining length exceeds 19. For example, 10 characters pass false, 30 pass
                    // true, and 55 are cut to 40 and pass true. Case is kept, unlike
                    // UserNameClearText.
                    if (value.Length > MAX_FULLNAME_ASCII_ENCRYPTED_LEN)
                        value = value.Substring(0, MAX_FULLNAME_ASCII_ENCRYPTED_LEN);   // no more than the max, to prevent too-long encoding
                    FullName = Rsa_EncryptString(value, value.Length > MAX_FULLNAME_UNICODE_ENCRYPTED_LEN);
                }
            }
        }

        public const int                            MAX_DESCRIPTION_ASCII_ENCRYPTED_LEN = 40;
        public const int                            MAX_DESCRIPTION_UNICODE_ENCRYPTED_LEN = 19; // (SELECT LEN(dbo.PdbAesEncrypt(N'1234567890123ｱｲｳｴｵｶｷｸｹ')))
        [StringLength(160)]
        [DataMember]
        public string           Description      { get; set; }
        [NotMapped]
        public string           DescriptionClearText
        {
            get
            {
                return (Description == null) ? null : Rsa_DecryptString(Description);
            }
            set
            {
                if (value == null)
                    Description = null;
                else
                {
                    // Same rule as FullNameClearText with the description limits: cut to 40
                    // characters, with the flag true only above 19.
                    if (value.Length > MAX_DESCRIPTION_ASCII_ENCRYPTED_LEN)
                        value = value.Substring(0, MAX_DESCRIPTION_ASCII_ENCRYPTED_LEN);   // no more than the max, to prevent too-long encoding
                    Description = Rsa_EncryptString(value, value.Length > MAX_DESCRIPTION_UNICODE_ENCRYPTED_LEN);
                }
            }
        }

        /// <summary>
        /// Legacy encrypted password column; SetSecurityInfo overwrites it whenever weak security
        /// compatibility is off.
        /// </summary>
        [StringLength(120)]
        public string           Passwrd         { get; set; }
        [DataMember]
        public int?             Privilege       { get; set; }
        [DataMember]
        public int?             bUserMustChange        { get; set; } // 0=cannot, 1=must change, null=don't care
        [NotMapped]
        public bool             UserMustChangePassword
        { 
            // Null reads as false, the same as 0. The setter always stores 0 or 1, so assigning
            // through this property replaces the null state.
            get { return bUserMustChange != null && 0 != bUserMustChange; }
            set { bUserMustChange = value ? 1 : 0; }
        }

        [DataMember]
        public int?             bUserCannotChange       { get; set; }
        /// <summary>
        /// Same mapping as UserMustChangePassword: null or 0 read as false, and the setter writes 1
        /// or 0.
        /// </summary>
        [NotMapped]
        public bool             UserCannotChangePassword
        { 
            get { return bUserCannotChange != null && 0 != bUserCannotChange; }
            set { bUserCannotChange = value ? 1 : 0; }
        }

        [DataMember]
        public int?             bAccountDisabled       { get; set; }
        [NotMapped]
        public bool             IsAccountDisabled
        { 
            get { return bAccountDisabled != null && 0 != bAccountDisabled; }
            set { bAccountDisabled = value ? 1 : 0; }
        }
        public DateTime?        DateModified    { get; set; }
        public DateTime?        DateCreated    { get; set; }
        public DateTime?        DateSynch      { get; set; }
        public int?             bIsDel         { get; set; }
        [StringLength(62)]
        public string           DeleteInfo     { get; set; }
        [StringLength(20)]
        [DataMember]
        public string           RegionGuid     { get; set; }
        [DataMember]
        public DateTime?        RegionDate     { get; set; }

        [DataMember]
        public string           PhoneNo        { get; set; }
        /// <summary>
        /// Unlike the name fields, phone, email and custom info values are encrypted without
        /// truncation and always with the flag false, so their length is not capped here.
        /// </summary>
        [NotMapped]
        public string           PhoneNoClearText
        {
            get
            {
                return (PhoneNo == null) ? null : Rsa_DecryptString(PhoneNo);
            }
            set
            {
                if (value == null)
                    PhoneNo = null;
                else
                    PhoneNo = Rsa_EncryptString(value, false);
            }
        }
        [DataMember]
        public string           Email          { get; set; }
        [NotMapped]
        public string           EmailClearText
        {
            get
            {
                return (Email == null) ? null : Rsa_DecryptString(Email);
            }
            set
            {
                // Same null handling as the other wrappers, written as a single expression.
                Email = (value == null) ? null : Rsa_EncryptString(value, false);
            }
        }
        [DataMember]
        public string           CustomInfo1    { get; set; }
        [NotMapped]
        public string           CustomInfo1ClearText
        {
            get
            {
                return (CustomInfo1 == null) ? null : Rsa_DecryptString(CustomInfo1);
            }
            set
            {
                if (value == null)
                    CustomInfo1 = null;
                else
                    CustomInfo1 = Rsa_EncryptString(value, false);
            }
        }
        [DataMember]
        public string           CustomInfo2    { get; set; }
        [NotMapped]
        public string           CustomInfo2ClearText
        {
            get
            {
                return (CustomInfo2 == null) ? null : Rsa_DecryptString(CustomInfo2);
            }
            set
            {
                if (value == null)
                    CustomInfo2 = null;
                else
                    CustomInfo2 = Rsa_EncryptString(value, false);
            }
        }
        [DataMember]
        public string           CustomInfo3    { get; set; }
        [NotMapped]
        public string           CustomInfo3ClearText
        {
            get
            {
                return (CustomInfo3 == null) ? null : Rsa_DecryptString(CustomInfo3);
            }
            set
            {
                if (value == null)
                    CustomInfo3 = null;
                else
                    CustomInfo3 = Rsa_EncryptString(value, false);
            }
        }
        [StringLength(20)]
        public string           LastModBy      { get; set; }
        [StringLength(20)]
        public string           CreatorGuid    { get; set; }
        public DateTime?        PswdChngDate   { get; set; }

        [StringLength(120)]
        public string           PrevPasswrd1      { get; set; }

        [StringLength(120)]
        public string           PrevPasswrd2      { get; set; }

        [StringLength(120)]
        public string           PrevPasswrd3      { get; set; }

        [StringLength(120)]
        public string           PrevPasswrd4      { get; set; }
        /// <summary>
        /// Each wrapper below owns one bit: 1 OnlyOwnJobs, 2 HideAssetTree, 4 HideAddressBook, 8
        /// RestrictJobProperties, 16 RestrictToRegion, 32 IsViewerAccount, 64 EnableCompliance.
        /// </summary>
        [DataMember]
        public int?             FeatureMask    { get; set; }
        /// <summary>
        /// Setters treat a null mask as 0 and change only their own bit. Starting from null,
        /// HideAddressBook = true gives 4, OnlyOwnJobs = true then gives 5, and HideAddressBook =
        /// false leaves 1. Setting false on a null mask stores 0.
        /// </summary>
        [NotMapped]
        public bool             OnlyOwnJobs        { get { return FeatureMask != null && (FeatureMask & 1) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 1) : ((FeatureMask ?? 0) & ~1); } }
        [NotMapped]
        public bool             HideAssetTree        { get { return FeatureMask != null && (FeatureMask & 2) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 2) : ((FeatureMask ?? 0) & ~2); } }
        [NotMapped]
        public bool             HideAddressBook        { get { return FeatureMask != null && (FeatureMask & 4) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 4) : ((FeatureMask ?? 0) & ~4); } }
        [NotMapped]
        public bool             RestrictJobProperties        { get { return FeatureMask != null && (FeatureMask & 8) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 8) : ((FeatureMask ?? 0) & ~8); } }
        [NotMapped]
        public bool             RestrictToRegion    { get { return FeatureMask != null && (FeatureMask & 16) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 16) : ((FeatureMask ?? 0) & ~16); } }
        [NotMapped]
        public bool             IsViewerAccount        { get { return FeatureMask != null && (FeatureMask & 32) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 32) : ((FeatureMask ?? 0) & ~32); } }
        [NotMapped]
        public bool             EnableCompliance    { get { return FeatureMask != null && (FeatureMask & 64) != 0; } set { FeatureMask = (value) ? ((FeatureMask ?? 0) | 64) : ((FeatureMask ?? 0) & ~64); } }

        public DateTime?        SynchWriteDate { get; set; }
        public int?             StatFlg        { get; set; }
        public Byte?            bLocked        { get; set; }
        [StringLength(200)]
        public string           AdSid          { get; set; }
        [NotMapped]
        public string           AdSidClearText
        {
            get
            {
                return (AdSid == null) ? null : Rsa_DecryptString(AdSid);
            }
            set
            {
                if (value == null)
                    AdSid = null;
                else
                {
                    // Cut to 50 characters, with the flag true only when the remaining length
                    // exceeds 24; for example, a 46-character value passes true.
                    if (value.Length > MAX_ADSID_ASCII_ENCRYPTED_LEN)
                        value = value.Substring(0, MAX_ADSID_ASCII_ENCRYPTED_LEN);   // no more than the max, to prevent too-long encoding
                    AdSid = Rsa_EncryptString(value, value.Length > MAX_ADSID_UNICODE_ENCRYPTED_LEN);
                }
            }
        }
        public const int MAX_ADSID_ASCII_ENCRYPTED_LEN = 50;
        public const int MAX_ADSID_UNICODE_ENCRYPTED_LEN = 24;  // (SELECT LEN(dbo.PdbAesEncrypt(N'ｱｲｳｴｵｶｷｸｹﾞｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈ')))

        /// <summary>
        /// A public field rather than a property, and without DataMember, so data-contract
        /// serialization skips it.
        /// </summary>
        public DbExtensions.DbLargeString LockInfo;
    }

    /// <summary>
    /// Extends the basic account with logging settings and SecurityInfoStr, the XML column that
    /// most methods below read and rewrite.
    /// </summary>
    public class PdbUserAccountEnhSecurityUpgrade : PdbUserAccountBasic
    {
        [DataMember]
        public int?             LoggingLevel        { get; set; }
        public DateTime?        LoggingLevelSetTime        { get; set; }

        //...............................................
        [Column(TypeName="XML")]
        public string           SecurityInfoStr    { get; set; }

        /// <summary>
        /// Brings stored security info up to the current shape: it fills missing password end times
        /// and creates a signing key if there is none. It saves and returns true only when
        /// something changed. Saving goes through SetSecurityInfo, so with weak compatibility off
        /// it also blanks the legacy password columns.
        /// </summary>
        public bool UpdateSecurityInfo()
        {
            bool bUpdate;
            PdbUserSecurityInfo info = GetSecurityInfo();

            bUpdate = EnsurePasswordEndTimes(info);

            if (info.SignatureKey == null)
            {
                bUpdate = true;

                // Create random signing key.
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    // The 32 random bytes are stored through TSQL_ToConstant. The UTC creation
                    // time set alongside is the starting point of GetSigningKey's 14-day window.
                    byte[] rand = new byte[32];
                    rnd.GetBytes(rand);
                    info.SignatureKey = rand.TSQL_ToConstant();
                    info.SignatureKeyCreationTime = DateTime.UtcNow;
                }
            }

            if (bUpdate)
                SetSecurityInfo(info);

            return bUpdate;
        }

        /// <summary>
        /// Hashes the clear-text user name with the password into security info. With bUpgradeOnly
        /// false, the old hash moves into history, PswdChngDate is stamped and the must-change flag
        /// is cleared; with it true, only the stored hash is replaced. In weak compatibility mode
        /// outside an upgrade, the legacy columns also receive the encrypted password.
        /// </summary>
        public void SetLocalAccountPassword(string password, bool bWeakSecurityCompatible, bool bUpgradeOnly = false)
        {
            PdbUserSecurityInfo info = GetSecurityInfo();

            // NOTE: This must be set first since SetSecurityInfo determines clearing of old fields based on this.
            info.WeakSecurityCompatible = bWeakSecurityCompatible;

            SetPasswordHash(info, MakePasswordHash(this.UserNameClearText, password), bUpgradeOnly);

            if (bWeakSecurityCompatible && !bUpgradeOnly)
            {
                // Shifts the legacy history down one slot: PrevPasswrd4's old value is discarded
                // and the previous Passwrd becomes PrevPasswrd1.
                PrevPasswrd4    = PrevPasswrd3;
                PrevPasswrd3    = PrevPasswrd2;
                PrevPasswrd2    = PrevPasswrd1;
                PrevPasswrd1    = this.Passwrd;
                this.Passwrd    = Rsa_EncryptString(password, true);
            }

            SetSecurityInfo(info);
        }

        /// <summary>
        /// Stores an already computed hash, and the old hash goes into history as with a normal
        /// change. Because weak compatibility is forced off, SetSecurityInfo blanks the legacy
        /// history and replaces Passwrd.
        /// </summary>
        public void SetLocalAccountPasswordHash(string passwordHash)
        {
            PdbUserSecurityInfo info = GetSecurityInfo();

            info.WeakSecurityCompatible = false;

            SetPasswordHash(info, passwordHash, false);

            SetSecurityInfo(info);
        }

        public bool ValidateLocalAccountPasswordHash(string passwordHash)
        {
            PdbUserSecurityInfo info        = GetSecurityInfo();

            // Exact, case-sensitive comparison; an account with no stored hash never validates.
            return info.PasswordHash != null && info.PasswordHash.Equals(passwordHash, StringComparison.Ordinal);
        }

        public string GetLocalAccountPasswordHash()
        {
            return GetSecurityInfo()?.PasswordHash;
        }

        /// <summary>
        /// Returns the current hash first, stamped with the call time, then the previous hashes
        /// newest first, each with the time it stopped being used. For example, two previous hashes
        /// give an array of three, and no stored hash gives null. Indexing assumes both history
        /// lists have the same length, which EnsurePasswordEndTimes checks.
        /// </summary>
        public IEnumerable<Tuple<string, DateTime>> GetLocalAccountPasswordHistory()
        {
            Tuple<string, DateTime>[] passwordHashes = null;
            PdbUserSecurityInfo info = GetSecurityInfo();

            if (info != null && info.PasswordHash != null)
            {
                passwordHashes = new Tuple<string, DateTime>[1 + info.PreviousPasswordHashes.Count];
                passwordHashes[0] = new Tuple<string, DateTime>(info.PasswordHash, DateTime.UtcNow);
                for (int i = 0; i < info.PreviousPasswordHashes.Count; i++)
                    passwordHashes[i + 1] = new Tuple<string, DateTime>(info.PreviousPasswordHashes[i], info.PreviousPasswordEndTimes[i]);
            }
            return passwordHashes;
        }

        /// <summary>
        /// Acts only on accounts still in weak compatibility. It decrypts the legacy password and,
        /// if that fails the admin rules, flags the user to change it unless already flagged. If
        /// the admin options no longer allow weak security, it rehashes the password in
        /// upgrade-only mode. Returns true when either change was made.
        /// </summary>
        public bool ApplyPasswordRequirements(PdbAdminOptions adminOptions)
        {
            bool bRet = false;

            PdbUserSecurityInfo info = GetSecurityInfo();

            if (info.WeakSecurityCompatible)
            {
                //............................
                // Password must be sufficiently strong when weak security compatibility is enabled.
                string newPassword = Rsa_DecryptString(Passwrd);
                if (GetPasswordDeficiency(adminOptions, newPassword, UserNameClearText, FullNameClearText, null) != null)
                {
                    if (bUserMustChange == null || 0 == bUserMustChange.Value)
                    {
                        bUserMustChange = 1;
                        bRet = true;
                    }
                }

                //............................
                // Weak security upgrade.
                if (!adminOptions.WeakSecurityCompatible)
                {
                    // Upgrade-only mode keeps the must-change flag just set, because
                    // SetPasswordHash clears that flag only on real password changes. With weak
                    // compatibility now false, saving also wipes the legacy columns.
                    SetLocalAccountPassword(newPassword, false, true);
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// If a login with the same Authority and Subject (compared ordinally) exists, only its
        /// DisplayName is updated; otherwise the login is added, and either way the result is
        /// saved. SingleOrDefault throws if the stored list already holds two matching entries.
        /// </summary>
        public void AddExternalLogin(PdbExternalLogin login)
        {
            PdbUserSecurityInfo info = GetSecurityInfo();
            PdbExternalLogin existing = info.ExternalLogins.Where((p) => p.Authority.Equals(login.Authority, StringComparison.Ordinal) && p.Subject.Equals(login.Subject, StringComparison.Ordinal)).SingleOrDefault();
            if (existing == null)
                info.ExternalLogins.Add(login);
            else
                existing.DisplayName = login.DisplayName;
            SetSecurityInfo(info);
        }

        /// <summary>
        /// Matches the provider against Authority and the key against Subject. It saves only when a
        /// match was removed, so an unknown login leaves SecurityInfoStr untouched.
        /// </summary>
        public void RemoveExternalLogin(string loginProvider, string providerKey)
        {
            PdbUserSecurityInfo info = GetSecurityInfo();
            PdbExternalLogin login = info.ExternalLogins.Where((p) => p.Authority.Equals(loginProvider, StringComparison.Ordinal) && p.Subject.Equals(providerKey, StringComparison.Ordinal)).SingleOrDefault();
            if (login != null)
            {
                info.ExternalLogins.Remove(login);
                SetSecurityInfo(info);
            }
        }

        /// <summary>
        /// The list belongs to a freshly deserialized copy, so changing it does not change the
        /// account; pass changes back through SetExternalLogins.
        /// </summary>
        public IList<PdbExternalLogin> GetExternalLogins()
        {
            return GetSecurityInfo().ExternalLogins;
        }

        /// <summary>
        /// Replaces the whole list: null clears it, and other input is copied with ToList.
        /// </summary>
        public void SetExternalLogins(IEnumerable<PdbExternalLogin> loginList)
        {
            PdbUserSecurityInfo info = GetSecurityInfo();
            if (loginList == null)
                info.ExternalLogins = new List<PdbExternalLogin>();
            else
                info.ExternalLogins = loginList.ToList();
            SetSecurityInfo(info);
        }

        /// <summary>
        /// Without history, returns just the signing key. With history, and only while the key is
        /// at most 14 days old, returns the key, the current hash and each previous hash whose end
        /// time is within 14 days, joined by commas. The loop stops at the first older hash,
        /// relying on newest-first order. For example, a key made 3 days ago with hashes that ended
        /// 2 and 20 days ago yields key, current hash and first previous hash. Expects
        /// SignatureKeyCreationTime to be set, as UpdateSecurityInfo does when it creates a key.
        /// </summary>
        public string GetSigningKey(bool bIncludeHistory = false)
        {
            if (!bIncludeHistory)
                return GetSecurityInfo().SignatureKey;
            else
            {
                TimeSpan maxExpirySpan  = TimeSpan.FromDays(14);

                PdbUserSecurityInfo info = GetSecurityInfo();
                DateTime now = DateTime.UtcNow;
                if (now - info.SignatureKeyCreationTime.Value <= maxExpirySpan)
                {
                    List<string> signingTokens = new List<string>();

                    signingTokens.Add(info.SignatureKey);
                    signingTokens.Add(info.PasswordHash);

                    for (int i = 0; i < info.PreviousPasswordHashes.Count; i++)
                    {
                        if (now - info.PreviousPasswordEndTimes[i] > maxExpirySpan)
                            break;

                        signingTokens.Add(info.PreviousPasswordHashes[i]);
                    }

                    return String.Join(",", signingTokens);
                }
                else
                {
                    return info.SignatureKey;
                }
            }
        }

        //...................................................................
        //
        protected PdbUserSecurityInfo GetSecurityInfo()
        {
            // Parses anew on every call, and a null column yields a default PdbUserSecurityInfo.
            // Changes made to the returned object are lost unless passed to SetSecurityInfo.
            XElement    infoXml = (SecurityInfoStr == null) ? null : XElement.Parse(SecurityInfoStr);
            return (infoXml == null) ? new PdbUserSecurityInfo() : infoXml.ToObject<PdbUserSecurityInfo>();
        }

        /// <summary>
        /// Serializes info back into SecurityInfoStr. With weak compatibility off, it first blanks
        /// PrevPasswrd1–4 and replaces Passwrd with an encrypted PdbSettings.MakeGuid value. That
        /// is why WeakSecurityCompatible must be set before calling.
        /// </summary>
        protected void SetSecurityInfo(PdbUserSecurityInfo info)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            if (!info.WeakSecurityCompatible)
            {
                // Erase (wipe clean) old weak security fields.
                PrevPasswrd4    = "";
                PrevPasswrd3    = "";
                PrevPasswrd2    = "";
                PrevPasswrd1    = "";
                this.Passwrd    = Rsa_EncryptString(PdbSettings.MakeGuid(), true);
            }

            XElement    infoXml = info.ToXElement();
            SecurityInfoStr     = infoXml.ToString();
        }

        /// <summary>
        /// With bUpgradeOnly false, pushes the current hash to the front of the history with the
        /// current UTC end time, stamps PswdChngDate and sets bUserMustChange to 0. With
        /// bUpgradeOnly true, it only swaps the hash. In both cases the caller must still save
        /// through SetSecurityInfo.
        /// </summary>
        protected void SetPasswordHash(PdbUserSecurityInfo info, string passwordHash, bool bUpgradeOnly = false)
        {
            if (!bUpgradeOnly)
            {
                // This is not a case of just upgrading the format, but is actually changing the password.

                // Insert the current password into the password history.
                if (!String.IsNullOrEmpty(info.PasswordHash))
                {
                    info.PreviousPasswordHashes.Insert(0, info.PasswordHash);
                    info.PreviousPasswordEndTimes.Insert(0, DateTime.UtcNow);
                    // With 100 entries, the insert gives 101, and the oldest item of each parallel
                    // list is removed to return to 100. Both lists must shrink together to stay
                    // aligned by index.
                    if (info.PreviousPasswordHashes.Count > 100)
                    {
                        // Prune the end of the list
                        info.PreviousPasswordHashes.RemoveAt(info.PreviousPasswordHashes.Count - 1);
                        info.PreviousPasswordEndTimes.RemoveAt(info.PreviousPasswordEndTimes.Count - 1);
                    }
                }

                PswdChngDate = DateTime.UtcNow;
                bUserMustChange = 0;
            }

            info.PasswordHash = passwordHash;
        }

        /// <summary>
        /// Keeps PreviousPasswordEndTimes aligned with PreviousPasswordHashes. A missing list, or
        /// an empty one beside a non-empty hash list, is rebuilt with the current UTC time for each
        /// hash; 3 hashes and 0 times give 3 entries of now and return true. A missing list with no
        /// hashes also returns true, with an empty list. Any other count mismatch, such as 3 hashes
        /// and 2 times, throws.
        /// </summary>
        protected static bool EnsurePasswordEndTimes(PdbUserSecurityInfo info)
        {
            bool bUpdate;

            // Special case - if we are upgrading from a prior version, we will not have times an old password was used.
            bUpdate = (info.PreviousPasswordEndTimes == null) || info.PreviousPasswordHashes.Any() && info.PreviousPasswordEndTimes.Count == 0;

            if (bUpdate)
            {
                DateTime now = DateTime.UtcNow;
                info.PreviousPasswordEndTimes = new List<DateTime>();
                for (int i = 0; i < info.PreviousPasswordHashes.Count; i++)
                    info.PreviousPasswordEndTimes.Add(now);
            }
            else if (info.PreviousPasswordEndTimes.Count != info.PreviousPasswordHashes.Count)
            {
                throw DebugHelp.NEW_EXCEPTION("Invalid security info - password history is corrupt!");
            }

            return bUpdate;
        }
    }
}
