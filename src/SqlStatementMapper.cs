/*
 * Translates a HotChocolate GraphQL selection set and filter object into SqlKata query parts for
 * the mapped table type T, using IDbContextMapper to turn field names into columns, aliases and
 * related table types. GenerateSqlQuery walks the selections depth-first and adds one raw SELECT
 * column per leaf field. It also records the tables that supplied leaf fields and the column
 * aliases that mark where each nested table's columns begin. GenerateSqlFilters walks the filter
 * object with a shared FilterStatus that carries the current column and operator down to each
 * value, where AppendQueryFilter adds a where clause. The secondary methods prune those where
 * clauses to columns qualified by chosen table aliases, then compile what remains into a SQL
 * fragment with Dapper parameters.
 */
using Dapper;
using HotChocolate.Language;
using Microsoft.EntityFrameworkCore;
using SqlKata.Compilers;
using syntax.DbFx;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace CALLATIA.Db
{
	/// <summary>
	/// T fixes the default table type. Selections may move to related tables, but filters always
	/// resolve columns against T.
	/// </summary>
	public class SqlStatementMapper<T>
	{
		/// <summary>
		/// Configured once in the constructor from the options. GenerateSqlFiltersFromSqlQuery
		/// compiles with it.
		/// </summary>
		public readonly SqlStatementPostgresCompiler SqlCompiler;

		private readonly SqlStatementMapperOptions Options;
		private readonly IDbContextMapper ContextMapper;
		/// <summary>
		/// Holds a double quote when QuoteColumnNames is set and is empty otherwise. It wraps both
		/// the column name and its alias in the raw select text, but never the table alias.
		/// </summary>
		private readonly string ColumnQuoteChar;
		/// <summary>
		/// This is typeof(T). GenerateSqlQuery uses it when no table type is passed, and every
		/// filter lookup uses it.
		/// </summary>
		private readonly Type TableType;

		/// <summary>
		/// A null options argument falls back to default options. Each compiler override is applied
		/// only when its option is set, so the compiler keeps its own defaults otherwise.
		/// </summary>
		public SqlStatementMapper(IDbContextMapper contextMapper, SqlStatementMapperOptions options = null)
		{
			ContextMapper = contextMapper;
			Options = options ?? new();
			TableType = typeof(T);
			SqlCompiler = new SqlStatementPostgresCompiler();
			ColumnQuoteChar = Options.QuoteColumnNames ? "\"" : "";
			if (Options.SqlCompilerParameterPlaceholder != null) {
				SqlCompiler.ParameterPlaceholderOverride = Options.SqlCompilerParameterPlaceholder;
			}
			if (Options.SqlCompilerParameterPrefix != null) {
				SqlCompiler.ParameterPrefixOverride = Options.SqlCompilerParameterPrefix;
			}
			if (Options.SqlCompilerUnescapeColumnNames == true) {
				SqlCompiler.UnescapeColumnNames();
			}
		}

		#region GenerateSqlQuery

		/// <summary>
		/// A given baseQuery wins over queryBaseTable. Without one, a new query on queryBaseTable
		/// is built, and the other overload then removes its from component, so the result carries
		/// only the selected columns.
		/// </summary>
		public SqlQueryGenerationResult GenerateSqlQuery(IReadOnlyList<ISelectionNode> selections, Type tableType, Dictionary<Type, List<string>> excludedColumns, bool useTableAlias, bool useColumnAlias, string? queryBaseTable = null, SqlKata.Query baseQuery = null)
		{
			return GenerateSqlQuery(selections, tableType, excludedColumns, useTableAlias, useColumnAlias, baseQuery ?? new SqlKata.Query(queryBaseTable));
		}

		/// <summary>
		/// cntTables starts at 0, so the root selection set is counted as table 1. Columns are
		/// added to the passed base query object itself; only the from removal below works on a
		/// clone.
		/// </summary>
		public SqlQueryGenerationResult GenerateSqlQuery(IReadOnlyList<ISelectionNode> selections, Type tableType, Dictionary<Type, List<string>> excludedColumns, bool useTableAlias, bool useColumnAlias, SqlKata.Query baseQuery = null)
		{
			SqlQueryGenerationResult result = new() {
				SqlQuery = baseQuery ?? new(),
			};
			var cntTables = 0;
			tableType ??= TableType;
			GetSqlColumnsFromSelectionNodes(selections, tableType, useTableAlias, useColumnAlias, result, excludedColumns, ref cntTables);
			// The from component is cleared on a clone, which leaves the caller's base query with
			// its from part.
			if (result.SqlQuery is not null && result.SqlQuery.HasComponent("from")) {
				result.SqlQuery = result.SqlQuery.Clone().ClearComponent("from");
			}
			return result;
		}

		/// <summary>
		/// Each call, the root and every nested selection set alike, increments the shared counter,
		/// which is never decremented. The root therefore always runs with 1 and every related
		/// table with a value above 1, which is what SetSplitMarkerColumn checks. A null selection
		/// list adds nothing and does not count.
		/// </summary>
		private void GetSqlColumnsFromSelectionNodes(IReadOnlyList<ISelectionNode> selections, Type tableType, bool useTableAlias, bool useColumnAlias, SqlQueryGenerationResult result, Dictionary<Type, List<string>> excludedColumns, ref int cntTables)
		{
			if (selections is null) {
				return;
			}
			cntTables++;
			// The list is copied because IncludeMandatoryFields inserts and reorders nodes, and
			// the caller's list must stay unchanged. Fragment spreads and inline fragments are left
			// out, so every node in the copy is a field.
			var selectionNodes = new List<ISelectionNode>(selections.OfType<FieldNode>());
			// The returned count includes mandatory fields inserted just before. Example: {name,
			// orders{...}} with a missing mandatory id becomes {id, name, orders}, which gives 2
			// leaf fields, so the table is recorded as included.
			var leafColumnCount = IncludeMandatoryFields(result.SplitMarkerColumns, tableType, selectionNodes, cntTables);
			SetIncludedTables(result.IncludedTables, tableType, leafColumnCount);
			// Selections run in list order, so this table's mandatory fields are selected before
			// its other fields, and nested tables are expanded where they appear in the list.
			foreach (var selection in selectionNodes) {
				GetSqlColumnsFromSelection(selection, tableType, result, excludedColumns, ref cntTables, useTableAlias, useColumnAlias);
			}
		}

		/// <summary>
		/// A field with a sub-selection is treated as a related table and recursed into. Any other
		/// field becomes a column. A related field resolves through the mapper's virtual column
		/// first. Failing that, "items" or the parent table's own name (any letter case) means the
		/// same table. Anything else throws.
		/// </summary>
		private int GetSqlColumnsFromSelection(ISelectionNode selectionNode, Type tableType, SqlQueryGenerationResult result, Dictionary<Type, List<string>?>? excludedColumns, ref int cntTables, bool useTableAlias, bool useColumnAlias)
		{
			if (selectionNode is null) {
				throw new ArgumentNullException(nameof(selectionNode));
			}
			var resultColumnsAdded = 0;
			if (selectionNode.Kind == SyntaxKind.Field) {
				var field = (FieldNode)selectionNode;
				if (field.SelectionSet?.Selections.Count > 0) { // tables mapping
					var fieldName = field.Name.Value;
					Type? type = ContextMapper.GetRelatedTableTypeByVirtualColumnName(tableType, fieldName);
					if (type is null) {
						if (fieldName == "items") {
							type = tableType;
						} else {
							var parentTableName = ContextMapper.GetTableName(tableType);
							if (fieldName.Equals(parentTableName, StringComparison.OrdinalIgnoreCase)) {
								type = tableType;
							} else {
								throw new ArgumentNullException($"No column table found for field \"{fieldName}\" in parent table \"{tableType.Name}\"");
							}
						}
					}
					// The recursion shares result and cntTables, so every table adds to one query
					// and one set of lists.
					GetSqlColumnsFromSelectionNodes(field.SelectionSet.Selections, type, useTableAlias, useColumnAlias, result, excludedColumns, ref cntTables); // recursive call for related elements
				} else { // columns mapping
					var name = field.Name.Value;
					if (name != null) {
						// The name is resolved as given first, then with the table-name prefix
						// stripped, e.g. "userName" on table "Users" retries as "name".
						var (columnName, columnAlias, tableProps) = GetColumnAlias(tableType, name, useColumnAlias);
						if (string.IsNullOrEmpty(columnName)) {
							var strippedFieldName = GetStrippedFieldName(tableType, name);
							if (!string.IsNullOrEmpty(strippedFieldName)) {
								(columnName, columnAlias, tableProps) = GetColumnAlias(tableType, strippedFieldName!, useColumnAlias);
							}
						}
						// An unresolved column only logs a warning and is skipped, whereas an
						// unresolved related table throws.
						if (string.IsNullOrEmpty(columnName)) {
							Serilog.Log.Warning("No column columnName found for field \"{0}\" in table \"{1}\"(\"{2}\"). Not adding column to query.", name, tableType.Name, columnAlias);
						} else if (excludedColumns is null || !excludedColumns.ContainsKey(tableType) || !excludedColumns[tableType].Contains(columnName ?? "")) {
							var tableAlias = useTableAlias ? GetTableAliasFromTableProps(tableType, tableProps) : null;
							// Example: table alias "u", column "name", column alias "u_name" and
							// quoting on give u."name" AS "u_name". With no alias in use, only the
							// quoted column is written.
							result.SqlQuery.SelectRaw($"{(tableAlias is null ? "" : tableAlias + ".")}{ColumnQuoteChar}{columnName}{ColumnQuoteChar}{(columnAlias is null ? "" : " AS " + ColumnQuoteChar + columnAlias + ColumnQuoteChar)}");
							resultColumnsAdded++;
						}
					}
				}
			}
			return resultColumnsAdded;
		}

		/// <summary>
		/// Puts each mandatory field at the front of the list, adding nodes that are missing. Every
		/// selection is cast to FieldNode; the caller passes fields only.
		/// </summary>
		private int IncludeMandatoryFields(List<string> splitMarkerColumns, Type relatedTableType, List<ISelectionNode> selectionNodes, int cntTables)
		{
			var mandatoryFields = ContextMapper.GetMandatoryFields(relatedTableType);
			if (mandatoryFields != null && selectionNodes.Count > 0) {
				// Every mandatory field is moved or inserted at index 0, so the last one processed
				// ends up first. Example: mandatory [a, b] with selections [x] gives [a, x] and
				// then [b, a, x].
				foreach (var (mandatoryField, columnProps) in mandatoryFields) {
					SetSplitMarkerColumn(splitMarkerColumns, relatedTableType, cntTables, columnProps);
					var match = selectionNodes.FirstOrDefault(x => ((FieldNode)x).Name.Value.Equals(mandatoryField));
					if (match is null) {
						// A missing field is added under columnProps.FieldName, while matching
						// uses the dictionary key. It is skipped when FieldName is empty.
						if (!string.IsNullOrEmpty(columnProps.FieldName)) {
							var newMandatoryFieldNode = new FieldNode(null, new NameNode(null, columnProps.FieldName), null, new List<DirectiveNode>(), new List<ArgumentNode>(), null);
							selectionNodes.Insert(0, newMandatoryFieldNode);
						}
					} else if (selectionNodes.Count > 1 && !((FieldNode)selectionNodes[0]).Name.Value.Equals(mandatoryField)) {
						selectionNodes.Remove(match);
						selectionNodes.Insert(0, match); // move the mandatory field to the beginning of the selection node list
					}
				}
			}
			// A selection counts as a leaf when it has no selection set or an empty one.
			return selectionNodes.Where(x => {
				var set = ((FieldNode)x).SelectionSet;
				return set is null || !set.Selections.Any();
			}).Count();
		}

		/// <summary>
		/// Only nested tables (cntTables above 1) record a marker, and only for the column with
		/// Order 1 and a non-empty name. The alias is always computed with column aliases on,
		/// whatever the query uses. There is no duplicate check, so a table visited twice adds its
		/// marker twice.
		/// </summary>
		private bool SetSplitMarkerColumn(List<string> splitMarkerColumns, Type relatedTableType, int cntTables, ColumnProps columnProps)
		{
			if (cntTables > 1 && columnProps.Order is 1 && !string.IsNullOrEmpty(columnProps.Name)) {
				var (_, columnAlias, _) = GetColumnAlias(relatedTableType, columnProps.FieldName, useColumnAlias: true);
				if (!string.IsNullOrEmpty(columnAlias)) {
					splitMarkerColumns.Add(columnAlias);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds the table once, and only when it supplied at least one leaf field. The list keeps
		/// the order of first visit.
		/// </summary>
		private bool SetIncludedTables(List<Type> includedTables, Type relatedTableType, int resultColumnsAdded)
		{
			if (resultColumnsAdded > 0) {
				if (!includedTables.Contains(relatedTableType)) {
					includedTables.Add(relatedTableType);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The field name goes through the GraphQL-to-field mapping first, then to ColumnProps. A
		/// mapped column with an empty name logs a warning and returns early, with tableProps left
		/// null. The table props are loaded only when an alias must be built from the table prefix.
		/// </summary>
		private (string? columnName, string? columnAlias, TableProps? tableProps) GetColumnAlias(Type tableType, string fieldName, bool useColumnAlias)
		{
			string? columnAlias = null;
			string? columnName = null;
			TableProps? tableProps = null;
			var strippedFieldName = ContextMapper.GetFieldNameFromGraphQlColumnName(tableType, fieldName);
			var columnProps = ContextMapper.GetColumnProps(tableType, strippedFieldName ?? fieldName);
			if (columnProps is not null) {
				columnName = columnProps.Name;
				columnAlias = useColumnAlias ? columnProps.Alias : null;
				if (string.IsNullOrEmpty(columnName)) {
					Serilog.Log.Warning("No column alias found for field \"{0}\" in table \"{1}\"", fieldName, tableType.Name);
					return (columnName, columnAlias, tableProps);
				}
			}
			if (useColumnAlias && columnAlias is null) {
				tableProps = ContextMapper.GetTableProps(tableType);
				if (tableProps is not null && columnName is not null) {
					// Example: prefix "u_" and column "name" give "u_name". Column "u_id" already
					// starts with the prefix, so it gets no alias.
					columnAlias = !string.IsNullOrEmpty(tableProps.ColumnAliasPrefix) && !columnName.StartsWith(tableProps.ColumnAliasPrefix) ? tableProps.ColumnAliasPrefix + columnName : null;
				}
			}
			return (columnName, columnAlias, tableProps);
		}

		/// <summary>
		/// Reuses the props from GetColumnAlias when there are any, else loads them. A missing or
		/// empty alias yields null, and the column is then written unqualified.
		/// </summary>
		private string? GetTableAliasFromTableProps(Type tableType, TableProps tableProps)
		{
			tableProps ??= ContextMapper.GetTableProps(tableType);
			if (tableProps is null || string.IsNullOrEmpty(tableProps.Alias)) {
				return null;
			}
			return tableProps.Alias;
		}

		#endregion

		#region GenerateSqlFilters

		/// <summary>
		/// ExtractSqlFilters checks SegmentType to know whether an object field may be an operator.
		/// Operators are only recognised right after a column segment.
		/// </summary>
		enum SqlFilterObjectType
		{
			None,
			SqlColumn, SqlConcatenation, SqlOperator, SqlValue
		}

		/// <summary>
		/// The operation picked from an operator name decides which SqlKata call AppendQueryFilter
		/// makes. Members after NotLowerThanOrEquals continue numbering from 24.
		/// </summary>
		enum SqlFilterOperations
		{
			Equals, NotEquals, Contains, NotContains, In, NotIn, StartsWith, NotStartsWith, EndsWith, NotEndsWith, And, Or, GreaterThan = 16, NotGreaterThan = 17, GreaterThanOrEquals = 18, NotGreaterThanOrEquals = 19, LowerThan = 20, NotLowerThan = 21, LowerThanOrEquals = 22, NotLowerThanOrEquals = 23, Some, All, None, Any, Like, Data
		}

		/// <summary>
		/// Mutable state passed down one filter path. A column segment sets the table alias and
		/// column, an operator segment sets Operation, Operand and the flags, and value nodes read
		/// all of them.
		/// </summary>
		private class FilterStatus
		{
			public SqlFilterObjectType SegmentType { get; set; }
			public string? TableName { get; set; }
			public string? TableAlias { get; set; }
			public string? Column { get; set; }
			public SqlFilterOperations Operation { get; set; } = SqlFilterOperations.None;
			public string? Operand { get; set; }
			public bool IsDateType { get; set; } = false;
			public bool IsInverted { get; set; } = false;
			public bool IsCaseSensitive { get; set; } = false;
		}

		public class SqlFiltersGenerationResult
		{
			public SqlKata.Query SqlQuery { get; set; }
			public List<SqlColumnProps> Columns { get; set; } = new();
			public List<SqlFilterProps> Filters { get; set; } = new();
		}

		public class SqlQueryGenerationResult
		{
			public SqlKata.Query SqlQuery { get; set; }
			/// <summary>
			/// Tables that supplied at least one leaf field, each listed once.
			/// </summary>
			public List<Type> IncludedTables { get; set; } = new();
			/// <summary>
			/// Aliases of the Order-1 column of each nested table, in visit order.
			/// </summary>
			public List<string> SplitMarkerColumns { get; set; } = new();
		}

		/// <summary>
		/// With a null filter object, the base query is only cleaned of its select and from parts.
		/// Where clauses are added to the passed base query object itself; the clearing below works
		/// on clones.
		/// </summary>
		public SqlFiltersGenerationResult GenerateSqlFilters(ObjectValueNode sqlFilters, SqlKata.Query baseQuery = null)
		{
			SqlFiltersGenerationResult result = new() {
				SqlQuery = baseQuery ?? new(),
			};
			// Each top-level field starts from its own new FilterStatus, so state does not leak
			// between sibling filters.
			if (sqlFilters is not null) {
				foreach (var child in sqlFilters.Fields) {
					ExtractSqlFilters(new(), child, result);
				}
			}
			if (result.SqlQuery is not null) {
				if (result.SqlQuery.HasComponent("select")) {
					result.SqlQuery = result.SqlQuery.Clone().ClearComponent("select"); // By simplicity we include "select *" in the base query string and filters are appended as "where" clauses
				}
				if (result.SqlQuery.HasComponent("from")) {
					result.SqlQuery = result.SqlQuery.Clone().ClearComponent("from");
				}
			}
			return result;
		}

		/// <summary>
		/// Dispatches on the node kind. An object value recurses into its fields with the same
		/// status. A scalar or list value appends a clause using the current status, and other
		/// kinds are ignored. An object field falls through the switch to name resolution. Example:
		/// {name: {ncontainscs: "ab"}} sets Column to name, then reads ncontainscs as inverted and
		/// case sensitive, which yields WhereNotContains(name, "ab", true).
		/// </summary>
		private FilterStatus ExtractSqlFilters(FilterStatus filterStatus, ISyntaxNode node, SqlFiltersGenerationResult result)
		{
			if (node is null) {
				throw new ArgumentNullException(nameof(node));
			}
			switch (node.Kind) {
				case SyntaxKind.ObjectField:
					break;
				case SyntaxKind.ObjectValue:
					ObjectValueNode objectValueNode = node as ObjectValueNode;
					if (objectValueNode is not null && objectValueNode.Fields is not null) {
						foreach (var childNode in objectValueNode.Fields) {
							ExtractSqlFilters(filterStatus, childNode, result);
						}
					}
					return filterStatus;
				case SyntaxKind.IntValue:
					var intValueNode = node as IntValueNode;
					// The literal is converted to long even though typeof(int) is passed. Digits
					// beyond long range throw OverflowException.
					AppendQueryFilter(filterStatus, result.SqlQuery, typeof(int), Convert.ToInt64(intValueNode.Value), filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.FloatValue:
					var floatValueNode = node as FloatValueNode;
					// Invariant culture makes "1.5" parse the same under any locale.
					AppendQueryFilter(filterStatus, result.SqlQuery, typeof(double), Convert.ToDouble(floatValueNode.Value, CultureInfo.InvariantCulture), filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.StringValue:
					var stringValueNode = node as StringValueNode;
					var dateValue = DateTime.MinValue;
					// Reset per value: the status is shared by the items of an and/or group.
					filterStatus.IsDateType = false;
					if (filterStatus.Column is not null) {
						// A value is sent as DateTime only when the column name ends in "time" or
						// "date" (any case) and the text parses. Example: column created_time gets
						// a DateTime, while column title keeps the string.
						if (filterStatus.Column.EndsWith("time", StringComparison.OrdinalIgnoreCase) || filterStatus.Column.EndsWith("date", StringComparison.OrdinalIgnoreCase)) {
							filterStatus.IsDateType = DateTime.TryParse(stringValueNode.Value, out dateValue);
						}
					}
					AppendQueryFilter(filterStatus, result.SqlQuery, typeof(string), filterStatus.IsDateType ? dateValue : stringValueNode.Value, filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.BooleanValue:
					var booleanValueNode = node as BooleanValueNode;
					AppendQueryFilter(filterStatus, result.SqlQuery, typeof(bool), booleanValueNode.Value, filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.NullValue:
					// A null value only produces a clause for eq or neq, which AppendQueryFilter
					// turns into IS NULL or IS NOT NULL.
					AppendQueryFilter(filterStatus, result.SqlQuery, null, null, filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.EnumValue:
					var enumValueNode = node as EnumValueNode;
					// An enum literal is filtered by its name as a string.
					AppendQueryFilter(filterStatus, result.SqlQuery, typeof(string), Convert.ToString(enumValueNode.Value), filterStatus.IsCaseSensitive);
					return filterStatus;
				case SyntaxKind.ListValue:
					var listValueNode = node as ListValueNode;
					// The element type comes from the first item, and every item is converted as
					// that kind, so a non-numeric item after an int item throws FormatException.
					// An empty list or one starting with null adds nothing.
					if (listValueNode is not null && listValueNode.Items is not null && listValueNode.Items.Any()) {
						switch (listValueNode.Items[0].Kind) {
							case SyntaxKind.NullValue:
								break;
							case SyntaxKind.IntValue:
								var intValues = listValueNode.Items.Select(x => Convert.ToInt64(x.Value)).ToList();
								AppendQueryFilter(filterStatus, result.SqlQuery, typeof(int), intValues, filterStatus.IsCaseSensitive);
								break;
							case SyntaxKind.StringValue:
							case SyntaxKind.EnumValue:
								var stringValues = listValueNode.Items.Select(x => Convert.ToString(x.Value)).ToList();
								AppendQueryFilter(filterStatus, result.SqlQuery, typeof(string), stringValues, filterStatus.IsCaseSensitive);
								break;
							case SyntaxKind.BooleanValue:
								var boolValues = listValueNode.Items.Select(x => Convert.ToBoolean(x.Value)).ToList();
								AppendQueryFilter(filterStatus, result.SqlQuery, typeof(bool), boolValues, filterStatus.IsCaseSensitive);
								break;
							case SyntaxKind.FloatValue:
								var floatValues = listValueNode.Items.Select(x => Convert.ToDouble(x.Value, CultureInfo.InvariantCulture)).ToList();
								AppendQueryFilter(filterStatus, result.SqlQuery, typeof(double), floatValues, filterStatus.IsCaseSensitive);
								break;
						}
					}
					return filterStatus;
				default:
					return filterStatus;
			}
			var field = node as ObjectFieldNode;
			var name = field?.Name?.Value;
			var strippedFieldName = "";
			var segmentMatched = false;
			// Column lookup always uses TableType, tried first through the GraphQL name mapping
			// and then with the table-name prefix stripped.
			ColumnProps columnProps = ContextMapper.GetColumnProps(TableType, ContextMapper.GetFieldNameFromGraphQlColumnName(TableType, name) ?? name);
			if (columnProps is null) {
				strippedFieldName = GetStrippedFieldName(TableType, name);
				if (!string.IsNullOrEmpty(strippedFieldName)) {
					columnProps = ContextMapper.GetColumnProps(TableType, strippedFieldName);
				}
			}
			if (columnProps is not null) {
				segmentMatched = true;
				// Every resolved column is recorded in result.Columns. The value is then processed
				// with this same status, so nested operator fields read this column.
				filterStatus.TableAlias = ContextMapper.GetTableAlias(TableType);
				filterStatus.Column = columnProps.Name;
				filterStatus.SegmentType = SqlFilterObjectType.SqlColumn;
				result.Columns.Add(new SqlColumnProps() { ColumnName = filterStatus.Column ?? "", TableAlias = filterStatus.TableAlias });
				ExtractSqlFilters(filterStatus, field?.Value, result);
			} else if (name == "and" || name == "or") {
				segmentMatched = true;
				bool isOrJunction = name == "or";
				var sqlQueryConcatenationResult = new SqlFiltersGenerationResult() { SqlQuery = new(), Columns = result.Columns, Filters = result.Filters };
				var items = ((ListValueNode?)field?.Value)?.Items;
				if (items is not null) {
					for (int i = 0; i < items.Count; i++) {
						if (i > 0) {
							sqlQueryConcatenationResult.SqlQuery = isOrJunction ? sqlQueryConcatenationResult.SqlQuery.Or() : sqlQueryConcatenationResult.SqlQuery;
						}
						var item = items[i];
						filterStatus.SegmentType = SqlFilterObjectType.SqlConcatenation;
						ExtractSqlFilters(filterStatus, item, sqlQueryConcatenationResult);
					}
				}
				// An empty group adds nothing, so it never yields an empty bracket. The group holds
				// together with the other fields of its filter object; only its items are ORed.
				if (sqlQueryConcatenationResult.SqlQuery.Clauses.Count > 0) {
					result.SqlQuery.Where(q => sqlQueryConcatenationResult.SqlQuery);
				}
			} else if (filterStatus.SegmentType == SqlFilterObjectType.SqlColumn) {
				string? operand = null;
				filterStatus.IsInverted = name.StartsWith('n');
				filterStatus.IsCaseSensitive = name.EndsWith("cs");
				var normalizedName = filterStatus.IsInverted ? (filterStatus.IsCaseSensitive ? name[0..^2] : name)[1..] : (filterStatus.IsCaseSensitive ? name[0..^2] : name); // removes the leading "n" when it's an inverted filter and the trailing "cs" when the filter is case sensitive.
				switch (normalizedName) {
					case "eq":
						operand = (filterStatus.IsInverted ? "!" : "") + "=";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotEquals : SqlFilterOperations.Equals;
						break;
					case "in":
						operand = (filterStatus.IsInverted ? "NOT " : "") + normalizedName.ToUpper();
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotIn : SqlFilterOperations.In;
						break;
					case "like":
						// For the LIKE family, the operand text only needs to be non-null.
						// AppendQueryFilter picks the call from Operation.
						operand = (filterStatus.IsInverted ? "NOT " : "") + " " + (filterStatus.IsCaseSensitive ? "" : "I") + "LIKE";
						filterStatus.Operation = SqlFilterOperations.Like;
						break;
					case "contains":
						operand = (filterStatus.IsInverted ? "NOT " : "") + " " + (filterStatus.IsCaseSensitive ? "" : "I") + "LIKE";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotContains : SqlFilterOperations.Contains;
						break;
					case "startsWith":
						operand = (filterStatus.IsInverted ? "NOT " : "") + " " + (filterStatus.IsCaseSensitive ? "" : "I") + "LIKE";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotStartsWith : SqlFilterOperations.StartsWith;
						break;
					case "endsWith":
						operand = (filterStatus.IsInverted ? "NOT " : "") + " " + (filterStatus.IsCaseSensitive ? "" : "I") + "LIKE";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotEndsWith : SqlFilterOperations.EndsWith;
						break;
					case "gt":
						// An inverted comparison stores the opposite operator, e.g. ngt becomes
						// "<=", so AppendQueryFilter can pass the operand straight through.
						operand = filterStatus.IsInverted ? "<=" : ">";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotGreaterThan : SqlFilterOperations.GreaterThan;
						break;
					case "gte":
						operand = filterStatus.IsInverted ? "<" : ">=";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotGreaterThanOrEquals : SqlFilterOperations.GreaterThanOrEquals;
						break;
					case "lt":
						operand = filterStatus.IsInverted ? ">=" : "<";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotLowerThan : SqlFilterOperations.LowerThan;
						break;
					case "lte":
						operand = filterStatus.IsInverted ? ">" : "<=";
						filterStatus.Operation = filterStatus.IsInverted ? SqlFilterOperations.NotLowerThanOrEquals : SqlFilterOperations.LowerThanOrEquals;
						break;
					default:
						filterStatus.Operation = SqlFilterOperations.None;
						break;
				}
				if (operand is not null) {
					segmentMatched = true;
					filterStatus.Operand = operand;
					filterStatus.SegmentType = SqlFilterObjectType.SqlOperator;
					ExtractSqlFilters(filterStatus, field?.Value, result);
					// Restoring the column segment lets sibling operators on the same column be
					// recognised, e.g. {gt: 1, lt: 5} gives both clauses.
					filterStatus.SegmentType = SqlFilterObjectType.SqlColumn;
				}
			}
			// Named query filters are tried only after column, and/or and operator matches fail,
			// so a name that is also a column resolves as the column. A name that matches nothing
			// adds no clause.
			if (!segmentMatched) {
				QueryFilterProps queryFilterProps = ContextMapper.GetQueryFilterProps(TableType, name);
				if (queryFilterProps is null) {
					strippedFieldName = GetStrippedFieldName(TableType, name);
					if (!string.IsNullOrEmpty(strippedFieldName)) {
						queryFilterProps = ContextMapper.GetQueryFilterProps(TableType, strippedFieldName);
					}
				}
				if (queryFilterProps is not null) {
					segmentMatched = true;
					filterStatus.TableAlias = ContextMapper.GetTableAlias(queryFilterProps.TableType);
					// Without an explicit column name, the filter's field name minus "filter_" is
					// used, e.g. "filter_status" becomes "status". The alias comes from the
					// filter's own table type, not from T.
					filterStatus.Column = queryFilterProps.ColumnName ?? queryFilterProps.FieldName.Replace("filter_", "");
					filterStatus.SegmentType = SqlFilterObjectType.SqlColumn;
					result.Filters.Add(new SqlFilterProps() { FilterName = filterStatus.Column, TableType = queryFilterProps.TableType, TableAlias = filterStatus.TableAlias });
					ExtractSqlFilters(filterStatus, field?.Value, result);
				}
			}
			return filterStatus;
		}

		/// <summary>
		/// A clause is added only when the column and operand are non-blank, and, unless the
		/// operation is eq or neq, when the value is not null. The returned status is always a new
		/// one; the passed status is not changed here.
		/// </summary>
		private FilterStatus AppendQueryFilter(FilterStatus filterStatus, SqlKata.Query query, Type valueType, object value, bool caseSensitive)
		{
			if ((value is not null || filterStatus.Operation == SqlFilterOperations.Equals || filterStatus.Operation == SqlFilterOperations.NotEquals) && !string.IsNullOrWhiteSpace(filterStatus.Column) && !string.IsNullOrWhiteSpace(filterStatus.Operand)) {
				// The column is qualified as "alias.column" when a table alias is known and
				// UseTableAliasesInSqlFilter is on. FilterSqlQueryClauses later matches on that prefix.
				var column = (!Options.UseTableAliasesInSqlFilter || string.IsNullOrEmpty(filterStatus.TableAlias) ? "" : filterStatus.TableAlias + ".") + filterStatus.Column;
				switch (filterStatus.Operation) {
					case SqlFilterOperations.In:
					case SqlFilterOperations.NotIn:
						if (valueType is not null) {
							if (valueType == typeof(int)) {
								// Not(true) makes the next condition NOT IN. Lists use long for
								// ints, matching the conversion in ExtractSqlFilters.
								query.Not(filterStatus.Operation == SqlFilterOperations.NotIn).WhereIn(column, (List<long>)value);
							} else if (valueType == typeof(string)) {
								query.Not(filterStatus.Operation == SqlFilterOperations.NotIn).WhereIn(column, (List<string>)value);
							} else if (valueType == typeof(bool)) {
								query.Not(filterStatus.Operation == SqlFilterOperations.NotIn).WhereIn(column, (List<bool>)value);
							} else if (valueType == typeof(double)) {
								query.Not(filterStatus.Operation == SqlFilterOperations.NotIn).WhereIn(column, (List<double>)value);
							}
						}
						break;
					case SqlFilterOperations.Contains:
						// The raw value and the case flag are handed to SqlKata, which builds the
						// match pattern.
						query.WhereContains(column, value, caseSensitive);
						break;
					case SqlFilterOperations.NotContains:
						query.WhereNotContains(column, value, caseSensitive);
						break;
					case SqlFilterOperations.StartsWith:
						query.WhereStarts(column, value, caseSensitive);
						break;
					case SqlFilterOperations.NotStartsWith:
						query.WhereNotStarts(column, value, caseSensitive);
						break;
					case SqlFilterOperations.EndsWith:
						query.WhereEnds(column, value, caseSensitive);
						break;
					case SqlFilterOperations.NotEndsWith:
						query.WhereNotEnds(column, value, caseSensitive);
						break;
					case SqlFilterOperations.Like:
						// The value is used as the LIKE pattern with backslash as the escape
						// character. Inversion comes from IsInverted because Like has no negated
						// operation.
						query.Not(filterStatus.IsInverted).WhereLike(column, value, caseSensitive, "\\");
						break;
					case SqlFilterOperations.Equals:
					case SqlFilterOperations.NotEquals:
						// A null value becomes IS NULL or, for neq, IS NOT NULL. Any other value
						// uses the stored "=" or "!=".
						if (value is null) {
							query.Not(filterStatus.Operation == SqlFilterOperations.NotEquals).WhereNull(column);
						} else {
							query.Where(column, filterStatus.Operand, value);
						}
						break;
					case SqlFilterOperations.GreaterThan:
					case SqlFilterOperations.NotGreaterThan:
					case SqlFilterOperations.GreaterThanOrEquals:
					case SqlFilterOperations.NotGreaterThanOrEquals:
					case SqlFilterOperations.LowerThan:
					case SqlFilterOperations.NotLowerThan:
					case SqlFilterOperations.LowerThanOrEquals:
					case SqlFilterOperations.NotLowerThanOrEquals:
						query.Where(column, filterStatus.Operand, value);
						break;
				}
			}
			return new();
		}

		/// <summary>
		/// The full table name is tried as a prefix first, then the name with trailing 's'
		/// characters removed, and the first letter of what remains is lowered. Example: table
		/// "Users" and field "userName" fail on "Users" but match "User", which gives "name".
		/// Returns "" when no prefix matches, and null for an empty field or an unknown table.
		/// </summary>
		private string? GetStrippedFieldName(Type tableType, string? fieldName)
		{
			if (!string.IsNullOrEmpty(fieldName)) {
				var tableName = ContextMapper.GetTableName(tableType);
				if (tableName is not null) {
					var strippedName = fieldName.StartsWith(tableName, StringComparison.OrdinalIgnoreCase) ? Utils.ConvertCaseOfFirstChar(fieldName.Remove(0, tableName.Length), Utils.ConvertCaseMode.ToLower) : ""; // try removing tablename
					if (string.IsNullOrEmpty(strippedName) && tableName.EndsWith('s')) {
						// TrimEnd removes every trailing 's', not only one.
						tableName = tableName.TrimEnd('s');
						strippedName = fieldName.StartsWith(tableName, StringComparison.OrdinalIgnoreCase) ? Utils.ConvertCaseOfFirstChar(fieldName.Remove(0, tableName.Length), Utils.ConvertCaseMode.ToLower) : ""; // try removing singular tablename
					}
					return strippedName;
				}
			}
			return null;
		}

		#endregion

		#region Secondary query filtering

		public List<SqlKata.AbstractClause>? FilterSqlQueryClauses(string componentName, List<string> columnsFilter, List<SqlKata.AbstractClause> clauses)
		{
			// Keeps only clauses of the given component. Only the first match is then narrowed,
			// when it is a nested condition, as the bracketed groups GenerateSqlFilters builds are.
			var filteredClauses = clauses is not null ? clauses.Where(x => x.Component.Equals(componentName)).ToList() : null;
			// The nested condition's query is changed in place, so the clause objects the caller
			// passed in are pruned too. A null clause list returns null, and a null columns filter
			// only applies the component filter.
			if (filteredClauses is not null && columnsFilter is not null && filteredClauses.Any() && filteredClauses[0] is SqlKata.NestedCondition<SqlKata.Query> nestedCondition) {
				var nestedClauses = nestedCondition.Query.Clauses.ToList();
				var filteredNestedClauses = FilterSqlQueryClauses(columnsFilter, nestedClauses);
				nestedCondition.Query.Clauses = filteredNestedClauses;
			}
			return filteredClauses ?? clauses;
		}

		/// <summary>
		/// A plain clause is kept when its column starts with one of the given prefixes plus a dot,
		/// ignoring case. A nested condition is pruned recursively and kept only if something
		/// inside survives. Example: filter ["u"] keeps "u.name" and drops "o.total" and
		/// unqualified "name". Clauses without a Column property throw inside the lambda and are
		/// dropped.
		/// </summary>
		public List<SqlKata.AbstractClause>? FilterSqlQueryClauses(List<string> columnsFilter, List<SqlKata.AbstractClause> clauses)
		{
			List<SqlKata.AbstractClause>? clausesMatchingFilter = null;
			if (columnsFilter is not null && clauses is not null) {
				clausesMatchingFilter = clauses.Where(x => {
					try {
						var condition = x as SqlKata.NestedCondition<SqlKata.Query>;
						if (condition is not null) {
							var nestedClausesMatchingFilter = FilterSqlQueryClauses(columnsFilter, condition.Query.Clauses);
							condition.Query.Clauses = nestedClausesMatchingFilter;
							return condition.Query.Clauses.Any();
						} else {
							string name = ((dynamic)x).Column;
							foreach (string columnRootName in columnsFilter) {
								if (name.StartsWith(columnRootName + ".", StringComparison.OrdinalIgnoreCase)) return true;
							}
						}
					} catch {
					}
					return false;
				}).ToList();
			}
			return clausesMatchingFilter;
		}

		/// <summary>
		/// Converts each clause to a flat condition and skips the ones that fail.
		/// </summary>
		public List<SqlKata.BasicCondition>? ConvertQueryClausesToBasicConditions(List<SqlKata.AbstractClause> clauses)
		{
			List<SqlKata.BasicCondition>? basicConditions = null;
			if (clauses is not null) {
				try {
					basicConditions = new List<SqlKata.BasicCondition>();
					foreach (var clause in clauses) {
						var basicCondition = ConvertQueryClausesToBasicConditions(clause);
						if (basicCondition is not null) {
							basicConditions.Add(basicCondition);
						}
					}
				} catch {
				}
			}
			return basicConditions;
		}

		/// <summary>
		/// Copies only the properties the runtime clause has. Value falls back to Values, which
		/// covers IN clauses. Missing properties become null or false, and a nested condition ends
		/// up with no column. Any conversion error yields null.
		/// </summary>
		public SqlKata.BasicCondition? ConvertQueryClausesToBasicConditions(SqlKata.AbstractClause clause)
		{
			SqlKata.BasicCondition? basicCondition = null;
			if (clause is not null) {
				try {
					dynamic castClause = clause;
					basicCondition = new SqlKata.BasicCondition() {
						Engine = clause.Engine,
						Component = clause.Component,
						Operator = (Utils.HasProperty(castClause, "Operator") ? castClause.Operator as string : null),
						Column = (Utils.HasProperty(castClause, "Column") ? castClause.Column as string : null),
						Value = (Utils.HasProperty(castClause, "Value") ? castClause.Value : (Utils.HasProperty(castClause, "Values") ? castClause.Values : null)),
						IsOr = (Utils.HasProperty(castClause, "IsOr") ? Convert.ToBoolean(castClause.IsOr) : false),
						IsNot = (Utils.HasProperty(castClause, "IsNot") ? Convert.ToBoolean(castClause.IsNot) : false),
					};
				} catch {
				}
			}
			return basicCondition;
		}

		/// <summary>
		/// The clauses are pruned twice, the second pass running on the first pass's result, and
		/// the query's clause list is replaced in place. The compiled SQL loses "SELECT *" and
		/// every double quote, which leaves the condition text, and the named bindings become
		/// Dapper parameters. A null query or clause list returns three nulls. The clauses returned
		/// are those of the first pass.
		/// </summary>
		public (string, DynamicParameters, List<SqlKata.AbstractClause>?) GenerateSqlFiltersFromSqlQuery(List<string> columnsFilter, SqlKata.Query? sqlQuery = null)
		{
			if (sqlQuery?.Clauses is null) {
				return (null, null, null);
			}
			var filteredClauses = FilterSqlQueryClauses(columnsFilter, sqlQuery.Clauses);
			sqlQuery.Clauses = FilterSqlQueryClauses(columnsFilter, filteredClauses);
			var res = SqlCompiler.Compile(sqlQuery);
			string sqlQueryStr = res?.Sql?.Replace("SELECT *", "").Replace("\"", "") ?? "";
			var dynamicParameters = new DynamicParameters();
			if (res?.NamedBindings?.Count > 0) {
				foreach (var (key, value) in res.NamedBindings) {
					dynamicParameters.Add(key, value);
				}
			}
			return (sqlQueryStr, dynamicParameters, filteredClauses);
		}

		#endregion
	}
}
