/*
 * These tests turn GraphQL selection sets into SqlKata SELECT column lists with SqlStatementMapper
 * and compare the compiled SQL. They check mandatory and aliased columns, related tables, type-
 * and table-prefixed names, excluded and quoted columns, virtual tables, and an unknown relation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HotChocolate.Language;
using Xunit;

namespace CALLATIA.Db.Tests
{
    public class SqlQueryTests
    {
        /// <summary>
        /// The parser reads a bare selection set as a shorthand query, and its first definition's
        /// selections are returned.
        /// </summary>
        internal static IReadOnlyList<ISelectionNode> Selections(string selectionSet) =>
            ((OperationDefinitionNode)Utf8GraphQLParser.Parse(selectionSet).Definitions[0]).SelectionSet.Selections;

        [Fact]
        public void SelectionSetBecomesAliasedColumnsWithMandatoryFieldsAndRelations()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());

            var result = mapper.GenerateSqlQuery(Selections("{ total note customer { name } }"), null, null, true, true, "orders");

            // Mandatory o.id comes first, total uses its alias, and the relation adds c.id and
            // c.name.
            Assert.Equal("SELECT o.id AS o_id, o.total AS order_total, o.comment AS o_comment, c.id AS c_id, c.name AS c_name", mapper.SqlCompiler.Compile(result.SqlQuery).Sql);
            // c_id, the first customer column, is the single split marker.
            Assert.Equal(new[] { "c_id" }, result.SplitMarkerColumns);
            Assert.Equal(new[] { typeof(Order), typeof(Customer) }, result.IncludedTables);
        }

        [Fact]
        public void ItemsPrefixedNamesExcludedColumnsAndQuotingWithoutAliases()
        {
            var mapper = new SqlStatementMapper<Shipment>(TestModel.Mapper(), new SqlStatementMapperOptions { QuoteColumnNames = true });
            var excluded = new Dictionary<Type, List<string>> { [typeof(Shipment)] = new() { "id" } };

            // The items wrapper is looked through; both "shipments" and "shipment" prefixes
            // resolve, id is excluded, and unknown is dropped.
            var result = mapper.GenerateSqlQuery(Selections("{ items { shipmentsCarrier shipmentWeight id unknown } }"), null, excluded, false, false, new SqlKata.Query("shipments"));

            Assert.Equal("SELECT \"carrier\", \"weight_kg\"", mapper.SqlCompiler.Compile(result.SqlQuery).Sql);
        }

        [Fact]
        public void NamelessVirtualTableSelectsThroughItsAlias()
        {
            var mapper = new SqlStatementMapper<OrderSummary>(TestModel.Mapper());

            var result = mapper.GenerateSqlQuery(Selections("{ orderCount }"), null, null, true, true, "orders");

            // With no table name, columns are qualified by the alias v.
            Assert.Equal("SELECT v.order_count", mapper.SqlCompiler.Compile(result.SqlQuery).Sql);
        }

        [Fact]
        public void UnknownRelationThrows()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());

            // supplier is not a relation of Order, so the lookup ends in ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => mapper.GenerateSqlQuery(Selections("{ supplier { name } }"), null, null, true, true, "orders"));
        }
    }
}
