/*
 * A mutable description of one mapped table: its name, schema, alias, CLR type, column alias
 * prefix, and its relations to other tables.
 */
using System.Collections.Generic;
using syntax.DbFx.Attributes;

namespace CALLATIA.Db
{
    public sealed class TableProps : IAliasAttribute, INameAttribute
    {
        public string? Alias { get; set; }
        public string Name { get; set; }
        public string Schema { get; set; }
        public TableManifestationType ManifestationType { get; set; } = TableManifestationType.Query;
        public string? ColumnAliasPrefix { get; set; }
        public System.Type Type { get; set; }

        /// <summary>
        /// This is nullable, so a table can have no relation list at all.
        /// </summary>
        public List<TableRelationProps>? Relations { get; set; }
    }
}
