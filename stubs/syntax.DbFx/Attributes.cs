// Stand-in for the syntax.DbFx attribute package, which is not served anywhere. Written from its
// callers in src/ (DbContextMapper, TableProps, ColumnProps, TableRelationProps, QueryFilter*):
// only the members they use.
using System;

namespace syntax.DbFx.Attributes
{
    public interface IAliasAttribute
    {
        string? Alias { get; }
    }

    public interface INameAttribute
    {
        string Name { get; }
    }

    public enum TableManifestationType { Query, Virtual }

    public enum TableHandlingMode { Default, Ignored }

    public enum TableJoinType { Inner, Left, Right, Full }

    public enum TableRelationType { OneToOne, OneToMany, ManyToOne, ManyToMany }

    /// <summary>
    /// Maps a class to a database table (or, when virtual, to no table at all).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TableAliasAttribute : Attribute
    {
        public string Name { get; set; }
        public string? Alias { get; set; }
        public string Schema { get; set; }
        public string? ColumnAliasPrefix { get; set; }
        public TableManifestationType ManifestationType { get; set; } = TableManifestationType.Query;
        public TableHandlingMode TableHandlingMode { get; set; }
    }

    /// <summary>
    /// Maps a property to a column, with its alias in generated SQL.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ColumnAliasAttribute : Attribute
    {
        public string Name { get; set; }
        public string? Alias { get; set; }
        public int Order { get; set; }
        public bool IsMandatory { get; set; }
    }

    /// <summary>
    /// Marks a property as a relation to another annotated table; RelationsMap holds entries such
    /// as "customer_id = id", separated by ',', ';' or '|'.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class TableMappingAttribute : Attribute
    {
        public Type RelatedTableType { get; set; }
        public string? RelationsMap { get; set; }
        public TableJoinType JoinType { get; set; }
        public TableRelationType RelationType { get; set; }
    }
}
