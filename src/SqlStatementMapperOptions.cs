/*
 * Settings and small value records for turning mapped tables and columns into SQL: name quoting,
 * ORM and compiler conventions, and which table type, alias and column a filter or column refers
 * to.
 */
using SqlKata;
using System;

namespace CALLATIA.Db
{
    public sealed class SqlStatementMapperOptions
    {
        public bool QuoteColumnNames { get; set; }

        public OrmMapper FormatSqlForOrmMapper { get; set; }

        public bool? SqlCompilerUnescapeColumnNames { get; set; }

        public string SqlCompilerParameterPrefix { get; set; }

        public string SqlCompilerParameterPlaceholder { get; set; }

        /// <summary>
        /// True unless set otherwise; the other flags start false or null.
        /// </summary>
        public bool UseTableAliasesInSqlFilter { get; set; } = true;
    }

    public struct SqlFilterProps
    {
        public string FilterName { get; set; }
        public Type TableType { get; set; }
        public string TableAlias { get; set; }
    }

    public struct SqlColumnProps
    {
        public string ColumnName { get; set; }
        public string TableAlias { get; set; }
    }

}
