// A stand-in for the SQL Server database, which can't run here. It holds the two config tables in
// memory and carries out only the statement shapes that PdbSettings sends, reading every table,
// column and config name and every value from the statement and its parameters. Names compare
// without regard to case, as under SQL Server's default collation.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CmnDatabaseExt
{
    public class SqlProcessor
    {
        private const RegexOptions SQL_OPTIONS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // SELECT <column> FROM <table> WHERE <keyColumn> = @<param>
        private static readonly Regex SELECT_REGEX = new Regex(@"^\s*SELECT\s+(?<column>\w+)\s+FROM\s+\[?(?<table>\w+)\]?\s+WHERE\s+(?<key>\w+)\s*=\s*(?<param>@\w+)\s*;?\s*$", SQL_OPTIONS);
        // MERGE <table> ... USING (VALUES(<values>)) AS <alias>(<columns>) ON (<target>.<keyColumn> = ...
        private static readonly Regex MERGE_REGEX = new Regex(@"^\s*MERGE\s+\[?(?<table>\w+)\]?\s+AS\s+\[?\w+\]?\s+USING\s+\(VALUES\((?<values>.*?)\)\)\s+AS\s+\[?\w+\]?\((?<columns>[^)]*)\)\s+ON\s+\(\[?\w+\]?\.(?<key>\w+)\s*=", SQL_OPTIONS);
        // The schema batch: SELECT @<variable> = <column> FROM <table> WHERE <keyColumn> = @<nameArgument>;
        private static readonly Regex BATCH_SELECT_REGEX = new Regex(@"SELECT\s+@(?<variable>\w+)\s*=\s*(?<column>\w+)\s+FROM\s+\[?(?<table>\w+)\]?\s+WHERE\s+(?<key>\w+)\s*=\s*@(?<name>\w+)\s*;", SQL_OPTIONS);
        // @<argument> = N'<text>', as the batch hands the config names to sp_executesql.
        private static readonly Regex BATCH_ARGUMENT_REGEX = new Regex(@"@(?<name>\w+)\s*=\s*N'(?<value>[^']*)'", SQL_OPTIONS);
        // IF( (@v IS NULL) OR (LEN(@v) = 0) ) followed by a RAISERROR or by SET @v = N'<default>'.
        private static readonly Regex BATCH_CHECK_REGEX = new Regex(@"IF\(\s*\(@(?<variable>\w+)\s+IS\s+NULL\)\s+OR\s+\(LEN\(@\k<variable>\)\s*=\s*0\)\s*\)\s*(?:BEGIN\s+RAISERROR\(N'(?<error>[^']*)'|SET\s+@\k<variable>\s*=\s*N'(?<default>[^']*)')", SQL_OPTIONS);
        // The batch's closing SELECT <number>;
        private static readonly Regex BATCH_RESULT_REGEX = new Regex(@"SELECT\s+(?<result>\d+)\s*;\s*$", SQL_OPTIONS);

        private readonly Dictionary<string, string[]>                           m_Columns;
        private readonly Dictionary<string, List<Dictionary<string, object>>>   m_Rows;

        /// <summary>
        /// A database that holds both config tables, with no rows.
        /// </summary>
        public SqlProcessor()
        {
            m_Columns = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "PdbConfig", new[] { "Name", "ConfigValue", "DateModified" } },
                { "PdbConfig_Local", new[] { "Name", "ConfigValue" } },
            };
            m_Rows = m_Columns.Keys.ToDictionary(t => t, t => new List<Dictionary<string, object>>(), StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters)
        {
            List<DbParameter> bound = Bind(parameters);

            Match select = SELECT_REGEX.Match(sql);
            if (select.Success)
            {
                return Select(select.Groups["table"].Value, select.Groups["column"].Value, select.Groups["key"].Value, ParamValue(bound, select.Groups["param"].Value))
                    .Select(v => (v == null) ? default(T) : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture))
                    .ToList();
            }

            if (BATCH_SELECT_REGEX.IsMatch(sql))
            {
                RunSchemaBatch(sql, bound);
                // The returned value is the number written in the batch's closing SELECT.
                return new[] { (T)Convert.ChangeType(BATCH_RESULT_REGEX.Match(sql).Groups["result"].Value, typeof(T), CultureInfo.InvariantCulture) };
            }

            // Any statement other than these two shapes throws NotSupportedException, where SQL
            // Server would run it.
            throw new NotSupportedException("The database stand-in does not carry out this query: " + sql);
        }

        public void ExecuteSqlWithAbort(string sql, params object[] parameters)
        {
            Match merge = MERGE_REGEX.Match(sql);
            if (!merge.Success)
                throw new NotSupportedException("The database stand-in does not carry out this statement: " + sql);

            List<DbParameter> bound = Bind(parameters);
            string table = merge.Groups["table"].Value;
            string[] columns = merge.Groups["columns"].Value.Split(',').Select(c => c.Trim().Trim('[', ']')).ToArray();
            object[] values = merge.Groups["values"].Value.Split(',').Select(v => Evaluate(v.Trim(), bound)).ToArray();
            if (columns.Length != values.Length)
                throw new DataException("The value table has " + values.Length + " values for " + columns.Length + " columns.");

            Dictionary<string, object> source = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Length; i++)
                source[CheckColumn(table, columns[i])] = values[i];

            // The ON column is one of the value table's, so it was checked above.
            string key = merge.Groups["key"].Value;
            object keyValue = source[key];
            List<Dictionary<string, object>> rows = Rows(table);
            Dictionary<string, object> row = rows.FirstOrDefault(r => SameValue(r[key], keyValue));
            if (row == null)
            {
                row = m_Columns[table].ToDictionary(c => c, c => (object)null, StringComparer.OrdinalIgnoreCase);
                rows.Add(row);
            }
            foreach (KeyValuePair<string, object> column in source)
                row[column.Key] = column.Value;
        }

        //...................................................................
        //
        private void RunSchemaBatch(string sql, List<DbParameter> bound)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match argument in BATCH_ARGUMENT_REGEX.Matches(sql))
                arguments[argument.Groups["name"].Value] = argument.Groups["value"].Value;

            Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match select in BATCH_SELECT_REGEX.Matches(sql))
            {
                string name = arguments[select.Groups["name"].Value];
                variables[select.Groups["variable"].Value] = (string)Select(select.Groups["table"].Value, select.Groups["column"].Value, select.Groups["key"].Value, name).SingleOrDefault();
            }

            foreach (Match check in BATCH_CHECK_REGEX.Matches(sql))
            {
                string variable = check.Groups["variable"].Value;
                // IsNullOrEmpty treats a value of only spaces as set. SQL Server's LEN ignores
                // trailing spaces and gives 0 for such a value, so there the error or default
                // would apply.
                if (!String.IsNullOrEmpty(variables[variable]))
                    continue;
                if (check.Groups["error"].Success)
                    throw new DataException(check.Groups["error"].Value);
                variables[variable] = check.Groups["default"].Value;
            }

            foreach (DbParameter param in bound.Where(p => p.Direction != ParameterDirection.Input))
            {
                if (variables.TryGetValue(param.ParameterName.TrimStart('@'), out string value))
                    param.Value = (object)value ?? DBNull.Value;
            }
        }

        private IEnumerable<object> Select(string table, string column, string key, object keyValue)
        {
            CheckColumn(table, column);
            CheckColumn(table, key);
            return Rows(table).Where(r => SameValue(r[key], keyValue)).Select(r => r[column]).ToList();
        }

        private List<Dictionary<string, object>> Rows(string table)
        {
            if (!m_Rows.TryGetValue(table, out List<Dictionary<string, object>> rows))
                throw new DataException("Invalid object name '" + table + "'.");
            return rows;
        }

        private string CheckColumn(string table, string column)
        {
            Rows(table);
            if (!m_Columns[table].Contains(column, StringComparer.OrdinalIgnoreCase))
                throw new DataException("Invalid column name '" + column + "'.");
            return column;
        }

        private static object Evaluate(string expression, List<DbParameter> bound)
        {
            if (expression.StartsWith("@"))
                return ParamValue(bound, expression);
            if (expression.Equals("GETUTCDATE()", StringComparison.OrdinalIgnoreCase))
                return DateTime.UtcNow;
            // Only parameters and GETUTCDATE() are evaluated. A literal or any other expression in
            // the VALUES list throws here, where SQL Server would evaluate it.
            throw new NotSupportedException("The database stand-in does not evaluate " + expression);
        }

        private static bool SameValue(object a, object b)
        {
            return (a is string textA && b is string textB) ? String.Equals(textA, textB, StringComparison.OrdinalIgnoreCase) : Equals(a, b);
        }

        /// <summary>
        /// A DbParameter keeps its own name and direction; any other value is bound as @p0, @p1, ...
        /// by its place.
        /// </summary>
        private static List<DbParameter> Bind(object[] parameters)
        {
            List<DbParameter> bound = new List<DbParameter>();
            for (int i = 0; i < parameters.Length; i++)
                bound.Add(parameters[i] as DbParameter ?? new SqlParameter("@p" + i, parameters[i] ?? DBNull.Value));
            return bound;
        }

        private static object ParamValue(List<DbParameter> bound, string name)
        {
            DbParameter param = bound.FirstOrDefault(p => String.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            if (param == null)
                throw new DataException("Must declare the scalar variable \"" + name + "\".");
            return (param.Value is DBNull) ? null : param.Value;
        }
    }
}
