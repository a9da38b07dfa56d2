using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torritix.TechHub.DataManager
{
    /// <summary>
    ///     Helpers to write names, values and operators into SQLite commands.
    /// </summary>
    internal static class SQLiteHelper
    {
        private static readonly HashSet<string> LogicalOperators = new(StringComparer.OrdinalIgnoreCase)
        {
            "=", "!=", "<>", "<", ">", "<=", ">=", "LIKE"
        };

        private static readonly HashSet<string> ConjunctionOperators = new(StringComparer.OrdinalIgnoreCase) { "AND", "OR" };

        // the .NET types that SQLiteDataStore maps to an SQLite type
        private static readonly HashSet<Type> ColumnTypes = new()
        {
            typeof(sbyte), typeof(short), typeof(int), typeof(long), typeof(byte), typeof(ushort), typeof(uint), typeof(bool),
            typeof(float), typeof(double),
            typeof(Guid), typeof(string), typeof(Version), typeof(TimeSpan), typeof(DateTime), typeof(DateTimeOffset),
            typeof(byte[])
        };

        /// <summary>
        ///     Make a name or a value safe inside SQL quotes: single quotes are doubled, all else is left as it is.
        /// </summary>
        public static string Canonicalize(string value)
        {
            return value.Replace("'", "''");
        }

        public static void ValidateLogicalOperator(string logicalOperator)
        {
            if (!LogicalOperators.Contains(logicalOperator))
            {
                throw new ArgumentException($"Invalid logical operator \"{logicalOperator}\"", nameof(logicalOperator));
            }
        }

        public static void ValidateConjunctionParameter(string conjunction)
        {
            if (!ConjunctionOperators.Contains(conjunction))
            {
                throw new ArgumentException($"Invalid conjunction \"{conjunction}\"", nameof(conjunction));
            }
        }

        public static void ValidateColumnType(Type type)
        {
            if (!ColumnTypes.Contains(type))
            {
                throw new ArgumentException($"Unsupported column type {type}", nameof(type));
            }
        }

        /// <summary>
        ///     Write the join pairs as <c>"left"."a" = "right"."b"</c>, joined by AND.
        /// </summary>
        public static string FormatJoinParameters(string leftTable, string rightTable, IEnumerable<(IDbDataParameter, IDbDataParameter)> joinParameters)
        {
            return string.Join(" AND ", joinParameters.Select(pair =>
                $"\"{leftTable}\".\"{pair.Item1.ParameterName}\" = \"{rightTable}\".\"{pair.Item2.ParameterName}\""));
        }

        /// <summary>
        ///     Write each condition as <c>name op 'value'</c>, joined by the conjunction (which may be null for one condition).
        /// </summary>
        public static string FormatParametersAndValues(this IEnumerable<(IDbDataParameter, string)> conditionParameters, string conjunction)
        {
            var conditions = conditionParameters.ToList();
            if (conditions.Count > 1)
            {
                ValidateConjunctionParameter(conjunction);
            }

            return string.Join($" {conjunction} ", conditions.Select(condition =>
            {
                ValidateLogicalOperator(condition.Item2);
                return FormatParameterAndValue(condition.Item1, condition.Item2);
            }));
        }

        /// <summary>
        ///     Write each parameter as <c>name op 'value'</c>, joined by the separator.
        /// </summary>
        public static string FormatParametersAndValues(this IEnumerable<IDbDataParameter> parameters, string separator, string logicalOperator = "=")
        {
            return string.Join($" {separator} ", parameters.Select(p => FormatParameterAndValue(p, logicalOperator)));
        }

        private static string FormatParameterAndValue(IDbDataParameter parameter, string logicalOperator)
        {
            return $"{parameter.ParameterName} {logicalOperator} '{Canonicalize(parameter.Value.ToString())}'";
        }
    }
}
