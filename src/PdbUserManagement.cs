using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace PdbLoginCommon
{
    /// <summary>
    /// Field encryption, password hashes and password rules for the account records.
    /// </summary>
    public static class PdbUserManagement
    {
        //////////////////////////////////////////
        // Account fields are encrypted with one fixed RSA key pair, so what one installation
        // stores every other can read. No padding is used, so equal text always encrypts to equal
        // text. The modulus is 60 bytes: a 20-character name encrypts to one block, 80 characters
        // of base64, the width of the UserName column.

        private static readonly BigInteger  RSA_MODULUS = BigInteger.Parse("00BD1B2045A2899333DE66D6272A2E98BBC84F83885694E085994B2FD7A3E9E5CA16274CE637A978C43047D4377BD6E767A9F3F7E392AF79773C8C9771", NumberStyles.HexNumber);
        private static readonly BigInteger  RSA_PRIVATE_EXPONENT = BigInteger.Parse("004BC750F95696B6AC34551540008147A7083004CF5F92AD1E1C3DAAE048C8431346D8FF541273FA0E0C3AF1CBBE10C0862EE3835DB705D0E763ECEDA1", NumberStyles.HexNumber);
        private const int                   RSA_PUBLIC_EXPONENT = 65537;
        private const int                   RSA_BLOCK_LEN = 60;
        // Each block is a leading 1, which keeps the chunk's leading zero bytes, and at most this
        // many bytes of text, so its value stays below the modulus.
        private const int                   RSA_CHUNK_LEN = RSA_BLOCK_LEN - 2;

        // The first byte of the encrypted bytes tells how the text was encoded.
        private const byte                  ENCODING_UTF8 = 1;
        private const byte                  ENCODING_UNICODE = 2;

        /// <summary>
        /// bAscii picks UTF-8 (a byte a character for ASCII text), else UTF-16.
        /// </summary>
        public static string Rsa_EncryptString(string text, bool bAscii)
        {
            byte[] plain = new[] { bAscii ? ENCODING_UTF8 : ENCODING_UNICODE }.Concat((bAscii ? Encoding.UTF8 : Encoding.Unicode).GetBytes(text)).ToArray();
            byte[] encrypted = new byte[(plain.Length + RSA_CHUNK_LEN - 1) / RSA_CHUNK_LEN * RSA_BLOCK_LEN];

            for (int i = 0; i * RSA_CHUNK_LEN < plain.Length; i++)
            {
                byte[] chunk = new byte[] { 1 }.Concat(plain.Skip(i * RSA_CHUNK_LEN).Take(RSA_CHUNK_LEN)).ToArray();
                byte[] block = BigInteger.ModPow(new BigInteger(chunk, true, true), RSA_PUBLIC_EXPONENT, RSA_MODULUS).ToByteArray(true, true);
                // Right-aligned, so a value with leading zero bytes still fills its block.
                block.CopyTo(encrypted, (i + 1) * RSA_BLOCK_LEN - block.Length);
            }

            return Convert.ToBase64String(encrypted);
        }

        public static string Rsa_DecryptString(string encrypted)
        {
            byte[] data = Convert.FromBase64String(encrypted);
            List<byte> plain = new List<byte>();

            for (int i = 0; i < data.Length; i += RSA_BLOCK_LEN)
            {
                BigInteger chunk = BigInteger.ModPow(new BigInteger(data.AsSpan(i, RSA_BLOCK_LEN), true, true), RSA_PRIVATE_EXPONENT, RSA_MODULUS);
                plain.AddRange(chunk.ToByteArray(true, true).Skip(1));
            }

            Encoding encoding = (plain[0] == ENCODING_UTF8) ? Encoding.UTF8 : Encoding.Unicode;
            return encoding.GetString(plain.ToArray(), 1, plain.Count - 1);
        }

        /// <summary>
        /// The PdbHashValue.HASH_ALGORITHM (SHA2_256) hash of the user name and the password as
        /// UTF-16 text, a NUL between them, in its T-SQL constant form.
        /// </summary>
        public static string MakePasswordHash(string userName, string password)
        {
            return new PdbHashValue(SHA256.HashData(Encoding.Unicode.GetBytes(userName + "\0" + password))).ToString();
        }

        /// <summary>
        /// Null when the password meets the rules, else a message naming the first rule it breaks.
        /// A null history skips the reuse rule.
        /// </summary>
        public static string GetPasswordDeficiency(PdbAdminOptions adminOptions, string password, string userName, string fullName, IEnumerable<Tuple<string, DateTime>> passwordHistory)
        {
            PdbAdminOptions.PasswordRequirements req = adminOptions.PasswordReq ?? new PdbAdminOptions.PasswordRequirements(adminOptions.UseStrongPasswords);

            if (req.RequireMinimumLength && password.Length < req.MinimumLength)
                return String.Format("The password must be at least {0} characters long.", req.MinimumLength);
            if (req.RequireUpper && !password.Any(Char.IsUpper))
                return "The password must contain an upper-case letter.";
            if (req.RequireLower && !password.Any(Char.IsLower))
                return "The password must contain a lower-case letter.";
            if (req.RequireNumeric && !password.Any(Char.IsDigit))
                return "The password must contain a digit.";
            if (req.RequireSymbol && password.All(Char.IsLetterOrDigit))
                return "The password must contain a symbol.";

            // While any rule is on, a password holding the user's own name is weak.
            if (req.IsStrongPasswordRequired() && new[] { userName, fullName }.Any(n => !String.IsNullOrEmpty(n) && password.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                return "The password must not contain the user name or the full name.";

            if (req.PreventReuse && passwordHistory != null)
            {
                string passwordHash = MakePasswordHash(userName, password);
                DateTime now = DateTime.UtcNow;
                if (passwordHistory.Any(h => h.Item1.Equals(passwordHash, StringComparison.Ordinal) && now - h.Item2 <= TimeSpan.FromDays(req.PreventReuseDays)))
                    return String.Format("The password has been used within the last {0} days.", req.PreventReuseDays);
            }

            return null;
        }
    }
}
