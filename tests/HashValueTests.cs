/*
 * Checks PdbHashValue, a fixed-length byte hash, through its formatting, ordering, equality,
 * length checks and hash code. Values are mostly built by converting a byte array directly to
 * PdbHashValue, using arrays from Bytes.
 */
using System;
using System.Linq;
using PdbLoginCommon;
using Xunit;

namespace PdbLoginCommon.Tests
{
    public class HashValueTests
    {
        /// <summary>
        /// Fills a HASH_VALUE_LENGTH buffer with zeros and sets only the first and last bytes, so
        /// two calls with the same arguments give equal but separate arrays.
        /// </summary>
        private static byte[] Bytes(byte first, byte last = 0)
        {
            byte[] bytes = new byte[PdbHashValue.HASH_VALUE_LENGTH];
            bytes[0] = first;
            bytes[bytes.Length - 1] = last;
            return bytes;
        }

        [Fact]
        public void HashValuesCompareAndPrint()
        {
            PdbHashValue low = Bytes(0x01, 0xAB);
            PdbHashValue high = Bytes(0x02);
            PdbHashValue none = new PdbHashValue();

            // Expected text is "0x" followed by 64 uppercase hex digits: 01, then sixty zeros,
            // then AB.
            Assert.Equal("0x01" + new string('0', 60) + "AB", low.ToString());
            Assert.Equal("<null>", none.ToString());
            Assert.True(low < high && high > low && low <= high && high >= low && low != high);
            // An empty value orders before any filled one.
            Assert.True(none < low);
            Assert.True(low == new PdbHashValue(Bytes(0x01, 0xAB)));
            Assert.True(low.Equals((object)new PdbHashValue(Bytes(0x01, 0xAB))));
            Assert.False(low.Equals("0x01"));
            // OrderBy relies on the same comparison, so the empty value sorts first, then 0x01…,
            // then 0x02….
            Assert.Equal(new[] { none, low, high }, new[] { high, none, low }.OrderBy(h => h));
        }

        [Fact]
        public void HashValuesHoldExactly32Bytes()
        {
            Assert.Throws<ArgumentException>(() => new PdbHashValue(new byte[31]));
            // The implicit conversion from byte[] enforces the 32-byte length too.
            Assert.Throws<ArgumentException>(() => { PdbHashValue value = new byte[33]; });
            var hash = new PdbHashValue();
            Assert.Throws<ArgumentException>(() => hash.Raw = new byte[1]);

            Assert.True(hash.IsNull);
            // Create gives a null value 32 zero bytes and returns true; once filled, it returns
            // false.
            Assert.True(hash.Create());
            Assert.False(hash.Create());
            Assert.Equal(new byte[32], (byte[])hash);
        }

        [Fact]
        public void HashCodeTakesTheFirstFourBytes()
        {
            byte[] bytes = Bytes(0x01);
            bytes[1] = 0x02;
            bytes[2] = 0x03;
            bytes[3] = 0x04;
            PdbHashValue hash = bytes;

            // The first four bytes are read low byte first: 01 02 03 04 gives 0x04030201.
            Assert.Equal(0x04030201, hash.GetHashCode());
            Assert.Equal(0, new PdbHashValue().GetHashCode());
            // Converting back returns the very array passed in, not a copy.
            Assert.Same(bytes, (byte[])hash);
        }
    }
}
