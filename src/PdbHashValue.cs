using CmnDatabaseExt;
using CmnGeneral;
using System;
using System.Runtime.Serialization;

namespace PdbLoginCommon
{
    /// <summary>
    /// Represents a password's hash value.
    /// </summary>
    [DataContract]
    public struct PdbHashValue : IEquatable<PdbHashValue>, IComparable<PdbHashValue>
    {
        public const int HASH_VALUE_LENGTH = 32;
        public const string HASH_ALGORITHM = "SHA2_256";

        /// <summary>
        /// The stored raw value.
        /// Must be HASH_VALUE_LENGTH (= 32) bytes long, if used.
        /// May be null.
        /// </summary>
        [DataMember]
        private byte[] m_HashValue;

        /// <summary>
        /// The backing API value.
        /// May be null.
        /// </summary>
        public byte[] Raw
        {
            get { return m_HashValue; }
            set
            {
                if ((value != null) && (value.Length != HASH_VALUE_LENGTH))
                    throw new ArgumentException(string.Format("Hash values must be {0} bytes!", HASH_VALUE_LENGTH));

                m_HashValue = value;
            }
        }

        /// <summary>
        /// <c>true</c> if the <c>Raw</c> value is null.
        /// Use <c>Create</c> to create the value and avoid an exception.
        /// </summary>
        public bool IsNull { get { return m_HashValue == null; } }

        public PdbHashValue(byte[] hashValue)
        {
            if ((hashValue != null) && (hashValue.Length != HASH_VALUE_LENGTH))
                throw new ArgumentException(string.Format("Hash values must be {0} bytes!", HASH_VALUE_LENGTH));

            m_HashValue = hashValue;
        }

        /// <summary>
        /// Creates the value in preparation for assignments with index operators.
        /// If the object had already been created, then nothing changes.
        /// </summary>
        /// <returns>true if the object was originally null and had to be created</returns>
        public bool Create()
        {
            // Because this is a struct, calling Create on a copy fills only that copy.
            bool isNull = (m_HashValue == null);

            if (isNull)
                m_HashValue = new byte[HASH_VALUE_LENGTH];

            return isNull;
        }

        public override string ToString()
        {
            if (m_HashValue != null)
                return m_HashValue.TSQL_ToConstant();

            // else
            return "<null>";
        }

        /// <summary>
        /// Throws ArgumentException for an array that is not 32 bytes long, even though the
        /// conversion is implicit.
        /// </summary>
        public static implicit operator PdbHashValue(byte[] hashValue) { return new PdbHashValue(hashValue); }
        /// <summary>
        /// Returns the stored array itself, so changing its bytes changes this value.
        /// </summary>
        public static implicit operator byte[](PdbHashValue hashValue) { return hashValue.Raw; }

        public int CompareTo(PdbHashValue other)
        {
            // Every equality and ordering operator goes through this, so Equals, == and sorting
            // always agree.
            return BinaryComparer.CompareTo(m_HashValue, other.m_HashValue);
        }

        public override int GetHashCode()
        {
            // A default struct holds null and hashes to 0.
            if (m_HashValue == null)
                return 0;

            // Data-contract deserialization writes the field directly and skips the length check
            // in Raw, so arrays shorter than four bytes are guarded here.
            int byte1 = m_HashValue.Length == 0 ? 0 : m_HashValue[0];
            byte byte2 = m_HashValue.Length <= 1 ? (byte)0 : m_HashValue[1];
            byte byte3 = m_HashValue.Length <= 2 ? (byte)0 : m_HashValue[2];
            byte byte4 = m_HashValue.Length <= 3 ? (byte)0 : m_HashValue[3];

            // Only the first four bytes count, lowest first: bytes 01 02 03 04 give 0x04030201. A
            // fourth byte of 0x80 or more makes the result negative.
            return byte1 | (byte2 << 8) | (byte3 << 16) | (byte4 << 24);
        }

        public override bool Equals(object other)
        {
            return (other is PdbHashValue) && (this == (PdbHashValue)other);
        }

        public bool Equals(PdbHashValue other)
        {
            return this == other;
        }

        public static bool operator ==(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) == 0; }
        public static bool operator !=(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) != 0; }
        public static bool operator >(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) > 0; }
        public static bool operator <(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) < 0; }
        public static bool operator >=(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) >= 0; }
        public static bool operator <=(PdbHashValue hashValue, PdbHashValue other) { return hashValue.CompareTo(other) <= 0; }
    }
}
