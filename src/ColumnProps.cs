using syntax.DbFx.Attributes;

namespace CALLATIA.Db
{
    /// <summary>
    /// Describes one mapped column; FieldName links it to a model property.
    /// </summary>
    public sealed class ColumnProps : IAliasAttribute, INameAttribute
    {
        public string? Alias { get; set; }
        public string Name { get; set; }
        public string? FieldName { get; set; }
        public string? GraphQLName { get; set; }
        public bool IsMandatory { get; set; }
        /// <summary>
        /// On a mandatory column of a nested table, Order 1 makes its alias a split marker column.
        /// </summary>
        public int Order { get; set; }
        public System.Type? Type { get; set; }
    }
}
