// Replaces the maker's CmnGeneral library, which is not to be had here. It holds only what
// PdbLoginCommon calls.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace CmnGeneral
{
    public static class XmlExtensions
    {
        /// <summary>
        /// A [DataContract] object as an XElement, written by DataContractSerializer.
        /// </summary>
        public static XElement ToXElement(this object obj)
        {
            XDocument doc = new XDocument();
            using (XmlWriter writer = doc.CreateWriter())
                new DataContractSerializer(obj.GetType()).WriteObject(writer, obj);
            return doc.Root;
        }

        /// <summary>
        /// Reads back what ToXElement wrote. The serializer runs no constructor, so a member
        /// missing from the XML stays null.
        /// </summary>
        public static T ToObject<T>(this XElement element)
        {
            using (XmlReader reader = element.CreateReader())
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }
    }

    public static class DebugHelp
    {
        /// <summary>
        /// The caller throws what this returns.
        /// </summary>
        public static Exception NEW_EXCEPTION(string message)
        {
            return new Exception(message);
        }
    }

    public class CustomEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool>   m_Equals;
        private readonly Func<T, int>       m_GetHashCode;

        public CustomEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
        {
            m_Equals = equals;
            m_GetHashCode = getHashCode;
        }

        public bool Equals(T x, T y) { return m_Equals(x, y); }
        public int GetHashCode(T obj) { return m_GetHashCode(obj); }
    }

    public static class BinaryComparer
    {
        /// <summary>
        /// Null equals null and sorts before any array; otherwise byte by byte, and an array that
        /// is a prefix of the other sorts first.
        /// </summary>
        public static int CompareTo(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);

            return a.AsSpan().SequenceCompareTo(b);
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on obj and returns obj, so a value can be set inside an expression.
        /// </summary>
        public static T Assign<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }
}
