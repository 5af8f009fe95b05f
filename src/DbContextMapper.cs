/*
 * Builds an in-memory catalog of table and column metadata from types marked with
 * TableAliasAttribute in the assemblies loaded into the current domain. It checks their names
 * against table and column lists that come either from an EF Core model or from the caller.
 * Construction runs PopulateTableProperties first, which fills TableMapByType, and then
 * PopulateColumnProperties, which walks that map to collect column props, column names, query
 * filters and table relations. Four further lookups are derived from those maps on first use and
 * then reused: table names, related types by virtual column, mandatory fields and field names by
 * GraphQL name. Most public Get methods return null rather than throwing when a type or name is
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using syntax.DbFx.Attributes;
using HotChocolate;
using Serilog;

namespace CALLATIA.Db
{
    /// <summary>
    /// The maps are filled only by the constructor; afterwards the class itself only reads them,
    /// apart from building the lazily derived caches.
    /// </summary>
    public class DbContextMapper : IDbContextMapper
    {
        /// <summary>
        /// Static, so the lazy cache builds of all instances share one lock.
        /// </summary>
        private static readonly object cacheLock = new();

        /// <summary>
        /// Set only by the context-based constructors; it stays null when the lists are passed in
        /// instead.
        /// </summary>
        private readonly DbContext DbContext;
        /// <summary>
        /// Table names accepted as real tables; when given, they take precedence over the EF model.
        /// </summary>
        private readonly List<string> DbTableTypes;
        /// <summary>
        /// Per entity type, property name to column name, the same shape PopulateColumnProperties
        /// builds from the EF model; only the column names, the values, are checked.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, string>> DbColumnTypes;
        /// <summary>
        /// Every non-Ignored attributed type found; a real table is added only when its table name
        /// is known.
        /// </summary>
        private Dictionary<Type, TableProps> TableMapByType { get; set; } = new();
        /// <summary>
        /// Per type, the declared property name (compared case-insensitively) to the
        /// ColumnAliasAttribute name, which may be null.
        /// </summary>
        private Dictionary<Type, Dictionary<string, string>> ColumnNameByTableType { get; set; } = new();
        /// <summary>
        /// Filters from QueryFilterAttribute per type, with equal ones kept once.
        /// </summary>
        private Dictionary<Type, List<QueryFilterProps>> QueryFilterPropsByTableType { get; set; } = new();
        /// <summary>
        /// Per type, the field name with a lowercased first letter to its column props; types with
        /// no qualifying property have no entry.
        /// </summary>
        private Dictionary<Type, Dictionary<string, ColumnProps>> ColumnPropsByTableTypeAndFieldName { get; set; } = new();

        private Dictionary<Type, string> _tableNameByType;
        /// <summary>
        /// The first read happens no earlier than PopulateColumnProperties, when TableMapByType is
        /// already complete, so no table can be missing from the cache.
        /// </summary>
        private Dictionary<Type, string> TableNameByType
        {
            get
            {
                if (_tableNameByType == null)
                {
                    lock (cacheLock)
                    {
                        _tableNameByType = TableMapByType.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
                    }
                }
                return _tableNameByType;
            }
        }

        private Dictionary<Type, Dictionary<string, Type>> _relatedTableTypeByVirtualColumnName;
        /// <summary>
        /// Maps a parent type and a relation's virtual column name, ignoring case, to the related
        /// type.
        /// </summary>
        private Dictionary<Type, Dictionary<string, Type>> RelatedTableTypeByVirtualColumnName
        {
            get
            {
                if (_relatedTableTypeByVirtualColumnName == null)
                {
                    // Only tables with at least one relation get an entry, a relation without a
                    // virtual column name is left out, and a duplicate virtual column name within
                    // a table keeps the first relation.
                    var relationsByTableType = TableMapByType
                        .Where(kv => kv.Value.Type != null && kv.Value.Relations != null && kv.Value.Relations.Any())
                        .ToDictionary(kv => kv.Key, kv => kv.Value.Relations.Where(x => x.VirtualColumnName != null).Select(x => (x.VirtualColumnName, x.RelatedTableType)));

                    lock (cacheLock)
                    {
                        // Filled first and published whole, so no reader sees a half-built cache.
                        var relatedTableTypeByVirtualColumnName = new Dictionary<Type, Dictionary<string, Type>>();
                        foreach (var (tableType, virtualColumnNameToTableType) in relationsByTableType)
                        {
                            foreach (var (virtualColumnName, relatedTableType) in virtualColumnNameToTableType)
                            {
                                if (!relatedTableTypeByVirtualColumnName.ContainsKey(tableType))
                                {
                                    relatedTableTypeByVirtualColumnName.Add(tableType, new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase));
                                }
                                if (!relatedTableTypeByVirtualColumnName[tableType].ContainsKey(virtualColumnName))
                                {
                                    relatedTableTypeByVirtualColumnName[tableType].Add(virtualColumnName, relatedTableType);
                                }
                            }
                        }
                        _relatedTableTypeByVirtualColumnName = relatedTableTypeByVirtualColumnName;
                    }
                }
                return _relatedTableTypeByVirtualColumnName;
            }
        }

        private Dictionary<Type, Dictionary<string, ColumnProps>> _mandatoryFieldsByTableType;
        /// <summary>
        /// Holds only field props flagged IsMandatory that have a non-blank FieldName; tables with
        /// none get no entry.
        /// </summary>
        private Dictionary<Type, Dictionary<string, ColumnProps>> MandatoryFieldsByTableType
        {
            get
            {
                if (_mandatoryFieldsByTableType == null)
                {
                    lock (cacheLock)
                    {
                        // Keys cannot collide in the inner ToDictionary, because the source
                        // already holds each field name once, ignoring case; the inner
                        // dictionaries use the default case-sensitive comparer, unlike the source
                        // maps.
                        _mandatoryFieldsByTableType = ColumnPropsByTableTypeAndFieldName
                            .Where(x => x.Value.Values.Any(q => q.IsMandatory && !string.IsNullOrWhiteSpace(q.FieldName)))
                            .ToDictionary(
                                kv => kv.Key,
                                kv => kv.Value.Values.Where(x => x.IsMandatory && !string.IsNullOrWhiteSpace(x.FieldName)).ToDictionary(x => x.FieldName, x => x)
                            );
                    }
                }
                return _mandatoryFieldsByTableType;
            }
        }

        private Dictionary<Type, Dictionary<string, string>> _columnFieldNameByGraphQLName;
        /// <summary>
        /// Reverse lookup from a column's GraphQL name to its field name, ignoring case; columns
        /// lacking either name are left out, and when two columns share a GraphQL name the one met
        /// first wins.
        /// </summary>
        private Dictionary<Type, Dictionary<string, string>> ColumnFieldNameByGraphQLName
        {
            get
            {
                if (_columnFieldNameByGraphQLName == null)
                {
                    lock (cacheLock)
                    {
                        // Filled first and published whole, so no reader sees a half-built cache.
                        var columnFieldNameByGraphQLName = new Dictionary<Type, Dictionary<string, string>>();
                        foreach (var (tableType, fieldNameToColumnProps) in ColumnPropsByTableTypeAndFieldName)
                        {
                            foreach (var columnProps in fieldNameToColumnProps.Values)
                            {
                                if (!string.IsNullOrWhiteSpace(columnProps.GraphQLName) && !string.IsNullOrWhiteSpace(columnProps.FieldName))
                                {
                                    if (!columnFieldNameByGraphQLName.ContainsKey(tableType))
                                    {
                                        columnFieldNameByGraphQLName.Add(tableType, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                                    }
                                    if (!columnFieldNameByGraphQLName[tableType].ContainsKey(columnProps.GraphQLName))
                                    {
                                        columnFieldNameByGraphQLName[tableType].Add(columnProps.GraphQLName, columnProps.FieldName);
                                    }
                                }
                            }
                        }
                        _columnFieldNameByGraphQLName = columnFieldNameByGraphQLName;
                    }
                }
                return _columnFieldNameByGraphQLName;
            }
        }

        /// <summary>
        /// Uses the passed lists in place of an EF model; DbContext stays null.
        /// </summary>
        public DbContextMapper(List<string> dbTableTypes, Dictionary<Type, Dictionary<string, string>> dbColumnTypes)
        {
            DbTableTypes = dbTableTypes;
            DbColumnTypes = dbColumnTypes;

            PopulateTableProperties();
            PopulateColumnProperties();
        }

        /// <summary>
        /// Reads table and column names from the context's model and keeps the context for
        /// GetTableName in EntityFramework mode.
        /// </summary>
        public DbContextMapper(DbContext context)
        {
            DbContext = context;

            PopulateTableProperties();
            PopulateColumnProperties();
        }

        /// <summary>
        /// Creates one context from the factory and keeps it for this mapper's lifetime; nothing
        /// here disposes it.
        /// </summary>
        public DbContextMapper(IDbContextFactory<DbContext> dbContextFactory) : this(dbContextFactory.CreateDbContext())
        { }

        /// <summary>
        /// Lazily yields each type in the given assemblies, or in all assemblies loaded into the
        /// current domain, that carries TAttribute, including inherited attributes.
        /// </summary>
        private IEnumerable<Type> GetTypesByAttribute<TAttribute>(Assembly[] assemblies = null)
        {
            assemblies ??= AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetTypes())
                {
                    if (type.GetCustomAttributes(typeof(TAttribute), true).Length > 0)
                    {
                        yield return type;
                    }
                }
            }
        }

        /// <summary>
        /// Registers each attributed type. It must run before PopulateColumnProperties, which
        /// iterates TableMapByType and resolves related types through it.
        /// </summary>
        private void PopulateTableProperties()
        {
            // The list given to the constructor wins; otherwise the EF model's non-blank table
            // names are used. Matching below is exact and case-sensitive, because List.Contains
            // uses the default string comparer.
            var dbTableNames = DbTableTypes ?? DbContext?.Model.GetEntityTypes().Select(x => x.GetTableName()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            var tableTypes = GetTypesByAttribute<TableAliasAttribute>().ToList();

            foreach (var tableType in tableTypes)
            {
                var tableAliasAttr = tableType.GetCustomAttribute<TableAliasAttribute>();

                // Ignored types are left out of every map, so all lookups treat them as unknown.
                if (tableAliasAttr is null || tableAliasAttr.TableHandlingMode == TableHandlingMode.Ignored)
                {
                    continue;
                }

                var tableName = tableAliasAttr.Name;
                bool isVirtualTable = tableAliasAttr.ManifestationType == TableManifestationType.Virtual;

                // Reached when there is no table list at all, when the alias has no name, or when
                // the name is not in the list. With neither lists nor a context, every non-virtual
                // type ends up here.
                if (dbTableNames is null || string.IsNullOrWhiteSpace(tableName) || !dbTableNames.Contains(tableName))
                {
                    if (isVirtualTable)
                    {
                        Log.Warning("Virtual table \"{TableName}\" added", tableType.Name);
                    }
                    else
                    {
                        // The exception escapes the constructor, so one unknown non-virtual table
                        // stops the whole mapper from being built.
                        throw new KeyNotFoundException($"No EF entity table type for table \"{tableName}\" found");
                    }
                }

                // A virtual table may have no name and is added all the same. A type seen twice
                // makes Add throw.
                var tableProps = new TableProps { Name = tableName };
                TableMapByType.Add(tableType, tableProps);

                tableProps.Alias = tableAliasAttr.Alias;
                tableProps.Schema = tableAliasAttr.Schema;
                tableProps.Type = tableType;
                tableProps.ColumnAliasPrefix = tableAliasAttr.ColumnAliasPrefix;
                tableProps.ManifestationType = tableAliasAttr.ManifestationType;
            }
        }

        private void PopulateColumnProperties()
        {
            // Column names per CLR type: the constructor's dictionary if given, otherwise each EF
            // entity's property names mapped to their column names; null when neither source
            // exists.
            var tableToColumns = DbColumnTypes ?? DbContext?.Model.GetEntityTypes().ToDictionary(x => x.ClrType, x => x.GetProperties().ToDictionary(q => q.Name, q => q.GetColumnName()));

            foreach (var (tableType, tableProps) in TableMapByType)
            {
                bool isVirtualTable = tableProps.ManifestationType == TableManifestationType.Virtual;
                // This is never changed, so field names always get a lowercased first letter; for
                // example, property "OrderId" gives field "orderId".
                bool setFieldNameAsFirstLetterLowercase = true;
                Dictionary<string, ColumnProps> fieldNameToColumnProps = new(StringComparer.OrdinalIgnoreCase);

                // First pass, which builds the type's ColumnProps. Because the dictionary ignores
                // case, two properties whose lowercased names match, such as "Name" and "name",
                // make Add throw.
                foreach (var propertyInfo in tableType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
                {
                    var graphQLName = propertyInfo.GetCustomAttribute<GraphQLNameAttribute>()?.Name;
                    var columnAliasAttr = propertyInfo.GetCustomAttribute<ColumnAliasAttribute>();
                    // The alias attribute's name wins; a data-annotations ColumnAttribute name is
                    // used only when that attribute is absent or its name is null.
                    var columnName = columnAliasAttr?.Name ?? propertyInfo.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>()?.Name;
                    var columnAlias = columnAliasAttr?.Alias;

                    // A property qualifies with either a column name or an alias; with only an
                    // alias its Name stays null, and the select list skips it.
                    if (!string.IsNullOrEmpty(columnName) || !string.IsNullOrEmpty(columnAlias))
                    {
                        var fieldName = setFieldNameAsFirstLetterLowercase
                            ? $"{char.ToLower(propertyInfo.Name[0])}{propertyInfo.Name[1..]}"
                            : propertyInfo.Name;

                        if (fieldName == null)
                        {
                            throw new Exception($"No field name for column {columnName}");
                        }

                        // Order defaults to 0 and IsMandatory to false when only a ColumnAttribute
                        // or an alias-less name makes the property qualify.
                        fieldNameToColumnProps.Add(fieldName, new ColumnProps
                        {
                            Alias = columnAlias,
                            Name = columnName,
                            GraphQLName = graphQLName,
                            FieldName = fieldName,
                            Type = propertyInfo.PropertyType.UnderlyingSystemType,
                            Order = columnAliasAttr?.Order ?? 0,
                            IsMandatory = columnAliasAttr?.IsMandatory ?? false
                        });
                    }
                }

                // A type with no qualifying property gets no entry, so GetColumnProps and the
                // derived caches see it as having no columns.
                if (fieldNameToColumnProps.Count > 0 && !ColumnPropsByTableTypeAndFieldName.ContainsKey(tableType))
                {
                    ColumnPropsByTableTypeAndFieldName.Add(tableType, fieldNameToColumnProps);
                }

                // Second pass over the same properties, for query filters, the column-name map and
                // relations. Within one property the ColumnAliasAttribute step runs before the
                // TableMappingAttribute step, which reads its result through GetColumnName.
                foreach (var propertyInfo in tableType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var queryFilterProps = propertyInfo.GetCustomAttribute<QueryFilterAttribute>()?.ToQueryFilterProps();

                    if (queryFilterProps is not null)
                    {
                        // A filter equal to one already stored for the type is dropped, as decided
                        // by QueryFilterProps equality.
                        if (!QueryFilterPropsByTableType.ContainsKey(tableType))
                        {
                            QueryFilterPropsByTableType.Add(tableType, new List<QueryFilterProps> { queryFilterProps });
                        }
                        else if (!QueryFilterPropsByTableType[tableType].Contains(queryFilterProps))
                        {
                            QueryFilterPropsByTableType[tableType].Add(queryFilterProps);
                        }
                    }

                    var columnAliasAttr = propertyInfo.GetCustomAttribute<ColumnAliasAttribute>();

                    if (columnAliasAttr is not null)
                    {
                        // Taken from the attribute alone here, not from ColumnAttribute as in the
                        // first pass, and it may be null.
                        var columnName = columnAliasAttr.Name;

                        // For virtual tables the check is skipped entirely. A type without
                        // columns in the EF model or the column lists, or a mismatch, only logs,
                        // and the name is stored anyway.
                        if (!isVirtualTable && (tableToColumns is null || !tableToColumns.TryGetValue(tableType, out var dbColumns) || dbColumns is null || string.IsNullOrWhiteSpace(columnName) || !dbColumns.Values.Contains(columnName)))
                        {
                            Log.Warning("No matching EF type for column \"{ColumnName}\" in table \"{TableName}\"", columnName, tableType.Name);
                        }

                        // Keyed by the declared property name rather than the lowercased field
                        // name, and case-insensitively, so GetColumnName accepts either spelling.
                        if (!ColumnNameByTableType.ContainsKey(tableType))
                        {
                            ColumnNameByTableType.Add(tableType, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                        }

                        ColumnNameByTableType[tableType].Add(propertyInfo.Name, columnName);
                    }

                    var tableMappingAttr = propertyInfo.GetCustomAttribute<TableMappingAttribute>();

                    if (tableMappingAttr is not null)
                    {
                        if (tableProps.Relations is null)
                        {
                            tableProps.Relations = new();
                        }
                        var localTableAlias = tableProps.Alias;
                        // Null if the related type's alias attribute gave no name.
                        var relatedTableName = GetTableName(tableMappingAttr.RelatedTableType);
                        // The indexer throws KeyNotFoundException when the related type is not
                        // registered, for example when it is Ignored or lacks TableAliasAttribute,
                        // so every related type must be a mapped table.
                        var relatedTableAlias = TableMapByType[tableMappingAttr.RelatedTableType]?.Alias;
                        // The column name stored above for this property if there is one, else its
                        // GraphQL name; this value becomes the key in
                        // RelatedTableTypeByVirtualColumnName.
                        var virtualColumnName = GetColumnName(tableType, propertyInfo.Name) ?? propertyInfo.GetCustomAttribute<GraphQLNameAttribute>()?.Name;

                        TableRelationProps tableRelations = new()
                        {
                            RelatedTableName = relatedTableName,
                            RelatedTableAlias = relatedTableAlias,
                            RelatedTableType = tableMappingAttr.RelatedTableType,
                            FieldName = propertyInfo.Name,
                            VirtualColumnName = virtualColumnName,
                            JoinType = tableMappingAttr.JoinType,
                            RelationType = tableMappingAttr.RelationType
                        };

                        if (!string.IsNullOrEmpty(tableMappingAttr.RelationsMap))
                        {
                            // Entries are separated by ',', ';' or '|', and empty ones are
                            // skipped; for example, "CustomerId = Id; TenantId = TenantId" gives
                            // two entries.
                            var splitValues = tableMappingAttr.RelationsMap.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

                            for (var i = 0; i < splitValues.Length; i++)
                            {
                                var splitValue = splitValues[i];
                                // Each entry must be exactly a local column, an operator and a
                                // foreign column separated by spaces. "CustomerId = Id" gives
                                // CustomerId, = and Id, while "CustomerId=Id" is a single part and
                                // throws.
                                var relationItems = splitValue.Split(" ", StringSplitOptions.RemoveEmptyEntries);

                                if (relationItems.Length != 3)
                                {
                                    // The reported position counts entries from 1.
                                    throw new KeyNotFoundException($"Column relation map {i + 1} malformed for field \"{propertyInfo.Name}\" in table \"{tableType.Name}\": \"{splitValue}\"");
                                }

                                if (tableRelations.RelationMap is null)
                                {
                                    tableRelations.RelationMap = new();
                                }
                                // The local side uses this table's alias and the foreign side uses
                                // the related table's alias.
                                tableRelations.RelationMap.Add(new()
                                {
                                    FieldName = tableRelations.FieldName,
                                    ColumnName = tableRelations.VirtualColumnName,
                                    LocalRelationColumnName = relationItems[0],
                                    LocalRelationTableAlias = localTableAlias,
                                    RelationOperator = relationItems[1],
                                    ForeignRelationColumnName = relationItems[2],
                                    ForeignRelationTableAlias = tableRelations.RelatedTableAlias
                                });
                            }
                        }

                        tableProps.Relations.Add(tableRelations);
                    }
                }
            }
        }

        /// <summary>
        /// With OrmMapper.EntityFramework the name comes from the EF model through the stored
        /// context; otherwise it comes from the alias attribute, and unregistered types give null.
        /// </summary>
        public string GetTableName(Type tableType, OrmMapper ormMapper = OrmMapper.None)
        {
            if (ormMapper == OrmMapper.EntityFramework)
            {
                return DbContext.Model.FindEntityType(tableType)?.GetTableName();
            }

            if (!TableNameByType.ContainsKey(tableType))
            {
                return null;
            }

            return TableNameByType[tableType];
        }

        /// <summary>
        /// Null for an empty name or an unknown parent; names match case-insensitively.
        /// </summary>
        public Type GetRelatedTableTypeByVirtualColumnName(Type parentTableType, string virtualColumnName)
        {
            if (string.IsNullOrEmpty(virtualColumnName) || !RelatedTableTypeByVirtualColumnName.ContainsKey(parentTableType) || !RelatedTableTypeByVirtualColumnName[parentTableType].ContainsKey(virtualColumnName))
            {
                return null;
            }

            return RelatedTableTypeByVirtualColumnName[parentTableType][virtualColumnName];
        }

        /// <summary>
        /// A new lookup is built on every call. Several types may map to one table, so all their
        /// props are returned, matched by name ignoring case, or null when none match.
        /// </summary>
        public IEnumerable<TableProps> GetTablePropsByTableName(string tableName)
        {
            var tableNameGroups = TableMapByType.ToLookup(kv => kv.Value.Name, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            if (!tableNameGroups.Contains(tableName))
            {
                return null;
            }

            return tableNameGroups[tableName];
        }

        public string GetTableAlias(Type tableType)
        {
            if (!TableMapByType.ContainsKey(tableType))
            {
                return null;
            }

            return TableMapByType[tableType].Alias;
        }

        public string GetColumnName(Type tableType, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || !ColumnNameByTableType.ContainsKey(tableType) || !ColumnNameByTableType[tableType].ContainsKey(fieldName))
            {
                return null;
            }

            return ColumnNameByTableType[tableType][fieldName];
        }

        /// <summary>
        /// Null when the type has no property with ColumnAliasAttribute. The sequence is lazy and
        /// reads the map when it is enumerated.
        /// </summary>
        public IEnumerable<string> GetColumnNames(Type tableType, bool convertFieldNameToFirstLetterLowercase)
        {
            if (!ColumnNameByTableType.ContainsKey(tableType))
            {
                return null;
            }

            // With the flag set, the field (property) name comes back with its first letter
            // lowercased, e.g. "OrderId" becomes "orderId"; without it, the column names.
            return ColumnNameByTableType[tableType].Select(x => convertFieldNameToFirstLetterLowercase ? $"{char.ToLower(x.Key[0])}{x.Key.Substring(1)}" : x.Value);
        }

        public TableProps GetTableProps(Type tableType)
        {
            if (!TableMapByType.ContainsKey(tableType))
            {
                return null;
            }

            return TableMapByType[tableType];
        }

        /// <summary>
        /// Expects the field name with a lowercased first letter, but matching ignores case, so the
        /// declared property name also works.
        /// </summary>
        public ColumnProps GetColumnProps(Type tableType, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || !ColumnPropsByTableTypeAndFieldName.ContainsKey(tableType) || !ColumnPropsByTableTypeAndFieldName[tableType].ContainsKey(fieldName))
            {
                return null;
            }

            return ColumnPropsByTableTypeAndFieldName[tableType][fieldName];
        }

        /// <summary>
        /// Returns the cached dictionary itself, keyed case-sensitively by field name, or null if
        /// the type has no mandatory field.
        /// </summary>
        public Dictionary<string, ColumnProps> GetMandatoryFields(Type tableType)
        {
            if (MandatoryFieldsByTableType is null || !MandatoryFieldsByTableType.ContainsKey(tableType))
            {
                return null;
            }

            return MandatoryFieldsByTableType[tableType];
        }

        /// <summary>
        /// Null when the name is empty or no column of the type carries that GraphQL name.
        /// </summary>
        public string GetFieldNameFromGraphQlColumnName(Type tableType, string graphQlColumnName)
        {
            if (string.IsNullOrEmpty(graphQlColumnName) || !ColumnFieldNameByGraphQLName.ContainsKey(tableType) || !ColumnFieldNameByGraphQLName[tableType].ContainsKey(graphQlColumnName))
            {
                return null;
            }

            return ColumnFieldNameByGraphQLName[tableType][graphQlColumnName];
        }

        /// <summary>
        /// A filter's FilterName is matched when set, otherwise its FieldName, ignoring case; the
        /// first match in insertion order wins, and null is returned if none matches.
        /// </summary>
        public QueryFilterProps GetQueryFilterProps(Type tableType, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || !QueryFilterPropsByTableType.ContainsKey(tableType))
            {
                return null;
            }
            return QueryFilterPropsByTableType[tableType].FirstOrDefault(x => (x.FilterName ?? x.FieldName).Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }

}
