// Replaces the maker's CmnDatabaseExt library, which is not to be had here. It holds only what
// PdbLoginCommon calls; SqlProcessor, the stand-in for the database, is in SqlProcessor.cs.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace CmnDatabaseExt
{
    public static class DbExtensions
    {
        /// <summary>
        /// Only the type is used, as a field of an account record.
        /// </summary>
        public class DbLargeString
        {
        }

        /// <summary>
        /// The T-SQL binary literal of the bytes: {0x01, 0xAB} gives "0x01AB".
        /// </summary>
        public static string TSQL_ToConstant(this byte[] bytes)
        {
            return "0x" + Convert.ToHexString(bytes);
        }

        public static SqlParameter MakeSqlParameter(string name, object value, ParameterDirection direction)
        {
            return new SqlParameter(name, value) { Direction = direction };
        }

        /// <summary>
        /// DBNull or null give default(T).
        /// </summary>
        public static T GetParamValue<T>(this DbParameter param)
        {
            object value = param.Value;
            return (value == null || value is DBNull) ? default(T) : (T)value;
        }
    }
}
