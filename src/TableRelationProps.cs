using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using syntax.DbFx.Attributes;

namespace CALLATIA.Db
{
    /// <summary>
    /// One join condition pairing a local column with a foreign column through RelationOperator.
    /// </summary>
    public sealed class TableRelationMapItem
    {
        // Originating relation table field and column mappings
        public string FieldName { get; set; }
        public string ColumnName { get; set; }

        // Local relation table and column
        public string? LocalRelationTableAlias { get; set; }
        public string LocalRelationColumnName { get; set; }

        // Foreign relation table and column
        public string? ForeignRelationTableAlias { get; set; }
        public string ForeignRelationColumnName { get; set; }
        public string RelationOperator { get; set; }
    }

    /// <summary>
    /// Table Relation Props
    /// </summary>
    public sealed class TableRelationProps
    {
        /// <summary>
        /// Relation FieldName
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// Names the relation as a virtual column on the owning table.
        /// </summary>
        public string VirtualColumnName { get; set; }
        public string RelatedTableName { get; set; }
        public string? RelatedTableAlias { get; set; }
        public System.Type? RelatedTableType { get; set; }
        public TableRelationType RelationType { get; set; }
        public TableJoinType JoinType { get; set; }
        /// <summary>
        /// Each item contributes one condition to the join; null means no mapped conditions.
        /// </summary>
        public List<TableRelationMapItem>? RelationMap { get; set; }
    }
}
