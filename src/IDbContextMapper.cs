/*
 * Declares lookups from .NET table types and field names to table names, aliases, column names,
 * column and table properties, GraphQL column names and filter settings, plus enums naming an ORM
 * style and a filter kind.
 */
using System;
using System.Collections.Generic;

namespace CALLATIA.Db
{
    public interface IDbContextMapper
    {
        public IEnumerable<TableProps> GetTablePropsByTableName(string tableName);

        /// <summary>
        /// The ORM style defaults to None, and the nullable result lets an implementation report
        /// that it has no name.
        /// </summary>
        public string? GetTableName(Type tableType, OrmMapper ormMapper = OrmMapper.None);

        public string GetTableAlias(Type tableType);

        public TableProps GetTableProps(Type tableType);

        public Type GetRelatedTableTypeByVirtualColumnName(Type parentTableType, string virtualColumnName);

        public string GetColumnName(Type tableType, string fieldName);

        public IEnumerable<string> GetColumnNames(Type tableType, bool convertFieldNameToFirstLetterLowercase);

        public ColumnProps GetColumnProps(Type tableType, string fieldName);

        public string? GetFieldNameFromGraphQlColumnName(Type tableType, string graphQlColumnName);

        public Dictionary<string, ColumnProps>? GetMandatoryFields(Type tableType);

        public QueryFilterProps GetQueryFilterProps(Type tableType, string fieldName);
    }

    public enum OrmMapper { None, Dapper, EntityFramework, SqlKata }

    public enum FilterType { SqlColumn, Limit }
}
