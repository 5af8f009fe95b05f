/*
 * Reads SQL filter and projection input from a HotChocolate resolver context. A filter comes from
 * a field inside an input object argument when that argument is named and present, and otherwise
 * from a top-level argument; read errors are logged and give null. Projections come from a
 * depth-first search of field selections for a field with the target name, and that field's
 * sub-selections are returned.
 */
using System;
using System.Collections.Generic;
using HotChocolate.Language;
using HotChocolate.Resolvers;
using System.Linq;
using Serilog;


namespace CALLATIA.Db
{
    public static class SqlStatementMapperExtension
    {
        public static readonly string DefaultInputArgumentName = "input";
        public static readonly string DefaultFilterArgumentName = "filter";

        /// <summary>
        /// Returns null when no object literal is found or when reading an argument throws, since
        /// the catch only logs.
        /// </summary>
        public static ObjectValueNode? ExtractSqlFiltersFromContext(IResolverContext context, string? inputArgumentName, string filterArgumentName)
        {
            ObjectValueNode? sqlFilters = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(inputArgumentName))
                {
                    if (context.ArgumentOptional<object>(inputArgumentName).HasValue)
                    {
                        // String Equals is ordinal and case-sensitive, and only the first field
                        // with the filter name is taken.
                        var filterValue = context.ArgumentLiteral<ObjectValueNode>(inputArgumentName)
                                                 .Fields.FirstOrDefault(x => x.Name.Value.Equals(filterArgumentName))?.Value;

                        if (filterValue is not null)
                        {
                            sqlFilters = filterValue as ObjectValueNode;
                        }
                    }
                }

                // The top-level argument is tried only when the input argument gave no object,
                // such as when it was absent or its filter was a null literal.
                if (sqlFilters is null && !string.IsNullOrWhiteSpace(filterArgumentName))
                {
                    var filterValue = context.ArgumentLiteral<IValueNode>(filterArgumentName);
                    sqlFilters = filterValue as ObjectValueNode;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExtractSqlFiltersFromContext: {Message}", ex.Message);
            }

            return sqlFilters;
        }

        public static ObjectValueNode? ExtractSqlFiltersFromContext(IResolverContext context, string filterArgumentName) => ExtractSqlFiltersFromContext(context, null, filterArgumentName);

        public static IReadOnlyList<ISelectionNode>? ExtractSqlProjectionsFromContext(IResolverContext context, string targetSelection) => ExtractSqlProjectionsFromSelections(context.Selection?.SelectionSet?.Selections, targetSelection);
        /// <summary>
        /// Example: with target items and selections page { items { id } }, page does not match, so
        /// the search recurses into it, finds items and returns the list holding id.
        /// </summary>
        public static IReadOnlyList<ISelectionNode>? ExtractSqlProjectionsFromSelections(IReadOnlyList<ISelectionNode>? selections, string targetSelection)
        {
            if (selections is not null && !string.IsNullOrWhiteSpace(targetSelection))
            {
                // Fragment spreads and inline fragments are skipped.
                foreach (var selection in selections.OfType<FieldNode>())
                {
                    if (selection.Name.Value.Equals(targetSelection))
                    {
                        // A matching field with no sub-selections yields null, not the input list.
                        return selection.SelectionSet?.Selections;
                    }

                    // A nested search that finds no match hands back its input unchanged, and the
                    // siblings are searched next.
                    if (selection.SelectionSet?.Selections.Count > 0)
                    {
                        var nested = ExtractSqlProjectionsFromSelections(selection.SelectionSet.Selections, targetSelection);
                        if (!ReferenceEquals(nested, selection.SelectionSet.Selections)) return nested;
                    }
                }
            }
            return selections;
        }
    }
}
