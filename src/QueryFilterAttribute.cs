/*
 * Defines a property-level attribute that records how one property filters a query: the table
 * type, column, filter name, filter kind, options and manifestation type. The constructor records
 * the decorated property's name, and ToQueryFilterProps copies every setting into a plain
 * QueryFilterProps, where that name becomes FieldName.
 */
using System;
using CALLATIA.Db;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using syntax.DbFx.Attributes;

namespace CALLATIA.Db
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class QueryFilterAttribute : Attribute
    {
        private string? _colName;
        private string? _filterName;
        private Type? _tableType;
        private FilterType _filterType;
        public string PropertyName { get; private set; }

        /// <summary>
        /// Starts as Query, the same default that QueryFilterProps uses.
        /// </summary>
        private TableManifestationType _manifestationType = TableManifestationType.Query;

        /// <summary>
        /// When the attribute is applied to a property, the compiler fills propertyName with that
        /// property's name.
        /// </summary>
        public QueryFilterAttribute([CallerMemberName] string? propertyName = null)
        {
            // This is reached only if a caller passes null explicitly.
            if (propertyName is null)
                throw new ArgumentException($"Argument {nameof(propertyName)} not provided");

            PropertyName = propertyName;
        }

        public Type TableType
        {
            get => _tableType;
            [param: DisallowNull] set => _tableType = value ?? throw new ArgumentException($"Argument {nameof(value)} not provided");
        }

        public string ColumnName
        {
            get => _colName;
            // An empty or whitespace name throws instead of being stored.
            [param: DisallowNull] set => _colName = !string.IsNullOrWhiteSpace(value) ? value : throw new ArgumentException($"Argument {nameof(value)} not provided");
        }

        public string FilterName
        {
            get => _filterName;
            [param: DisallowNull] set => _filterName = !string.IsNullOrWhiteSpace(value) ? value : throw new ArgumentException($"Argument {nameof(value)} not provided");
        }

        public FilterType FilterType { get => _filterType; [param: DisallowNull] set => _filterType = value; }

        public TableManifestationType ManifestationType { get => _manifestationType; set => _manifestationType = value; }

        public object? FilterOptions { get; [param: DisallowNull] set; }

        /// <summary>
        /// Values never set are copied as null or their defaults.
        /// </summary>
        public QueryFilterProps ToQueryFilterProps()
        {
            return new QueryFilterProps
            {
                ColumnName = this.ColumnName,
                FilterName = this.FilterName,
                FieldName = this.PropertyName,
                TableType = this.TableType,
                FilterType = this.FilterType,
                FilterOptions = this.FilterOptions,
                ManifestationType = this.ManifestationType,
            };
        }
    }
}
