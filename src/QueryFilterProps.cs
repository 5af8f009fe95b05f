/*
 * A plain, mutable holder for one filter's settings, filled from a QueryFilterAttribute; unlike
 * the attribute, it accepts nulls on every reference property.
 */
using syntax.DbFx.Attributes;

namespace CALLATIA.Db
{
    public sealed class QueryFilterProps
    {
        public string? ColumnName { get; set; }
        public string? FieldName { get; set; }
        public string? FilterName { get; set; }
        public System.Type? TableType { get; set; }
        public FilterType FilterType { get; set; }
        public object? FilterOptions { get; set; }
        public TableManifestationType ManifestationType { get; set; } = TableManifestationType.Query;
    }
}
