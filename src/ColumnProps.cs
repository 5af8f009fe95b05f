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
        /// Order presumably positions the column in generated output.
        /// </summary>
        public int Order { get; set; }
        public System.Type? Type { get; set; }
    }
}
