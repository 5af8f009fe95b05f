/*
 * These tests turn GraphQL filter literals into SqlKata WHERE clauses with SqlStatementMapper.
 * After compiling with the mapper's own compiler, they check the SQL text, the bound values, and
 * the columns and query filters reported. Filter parses a literal into an ObjectValueNode, and
 * Where chains GenerateSqlFilters with compilation, so most cases compare one string that begins
 * "SELECT * WHERE". The last two tests take a generated query apart again.
 * GenerateSqlFiltersFromSqlQuery keeps only conditions on chosen table aliases, and
 * FilterSqlQueryClauses and ConvertQueryClausesToBasicConditions narrow and flatten the clause
 * list.
 */
using System;
using System.Globalization;
using System.Linq;
using HotChocolate.Language;
using Xunit;

namespace CALLATIA.Db.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// The cast throws unless the literal is an object such as "{ id: { eq: 1 } }".
        /// </summary>
        internal static ObjectValueNode Filter(string literal) => (ObjectValueNode)Utf8GraphQLParser.Syntax.ParseValueLiteral(literal);

        private static string Where<T>(SqlStatementMapper<T> mapper, string filter) =>
            mapper.SqlCompiler.Compile(mapper.GenerateSqlFilters(Filter(filter)).SqlQuery).Sql;

        [Fact]
        public void FilterObjectBecomesWhereClausesWithColumnsAndQueryFilters()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());

            // One literal mixes a query filter (customerName), a GraphQL-renamed field (note for
            // comment), eq and neq against null, an in list and a date string.
            var result = mapper.GenerateSqlFilters(Filter("{ customerName: { eq: \"Ann\" }, id: { in: [1, 2] }, note: { eq: null }, total: { neq: null }, createdDate: { gte: \"2024-05-01\" } }"));
            var compiled = mapper.SqlCompiler.Compile(result.SqlQuery);

            // Null comparisons become IS NULL and IS NOT NULL with no parameter, so Ann is @p0,
            // the list takes @p1 and @p2, and the date becomes @p3.
            Assert.Equal("SELECT * WHERE \"c\".\"name\" = @p0 AND \"o\".\"id\" IN (@p1, @p2) AND \"o\".\"comment\" IS NULL AND \"o\".\"total\" IS NOT NULL AND \"o\".\"created_date\" >= @p3", compiled.Sql);
            // The date string is bound as a DateTime, not as text.
            Assert.Equal(new DateTime(2024, 5, 1), compiled.NamedBindings["@p3"]);
            // Columns lists only the mapped type's own columns in literal order; the customerName
            // condition is reported in Filters instead.
            Assert.Equal(new[] { "o.id", "o.comment", "o.total", "o.created_date" }, result.Columns.Select(x => $"{x.TableAlias}.{x.ColumnName}"));
            var queryFilter = Assert.Single(result.Filters);
            // FilterName holds the column name "name", not the GraphQL key customerName.
            Assert.Equal(("name", typeof(Customer), "c"), (queryFilter.FilterName, queryFilter.TableType, queryFilter.TableAlias));
        }

        [Fact]
        public void ValuesAreBoundWithTheirOwnTypeInGroupsAndInAnyCulture()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());
            var culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so this checks that 1.5 and the date
            // are still read culture-independently.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var compiled = mapper.SqlCompiler.Compile(mapper.GenerateSqlFilters(Filter("{ or: [{ createdDate: { gt: \"2024-05-01\" } }, { note: { eq: \"open\" } }], total: { gt: 1.5, in: [2.5] } }")).SqlQuery);

                // Bindings follow the literal's order: the or group first, then both total values,
                // each keeping its own type.
                Assert.Equal(new object[] { new DateTime(2024, 5, 1), "open", 1.5, 2.5 }, compiled.Bindings);
            }
            finally
            {
                // The culture is restored even if the assertion fails, so later tests are
                // unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Each case maps one literal to its clause: ngt gives &lt;= and nlte gives &gt;, like
        /// operators use ilike with ESCAPE unless suffixed cs, and contains-style operators carry
        /// no ESCAPE. In the last case the type-prefixed key shipmentCarrier still resolves, while
        /// the unknown key and gt null produce nothing.
        /// </summary>
        [Theory]
        [InlineData("{ carrier: { neq: \"UPS\" } }", "\"s\".\"carrier\" != @p0")]
        [InlineData("{ id: { gte: 5, lte: 10 } }", "\"s\".\"id\" >= @p0 AND \"s\".\"id\" <= @p1")]
        [InlineData("{ carrier: { eq: \"a\" }, or: [{ id: { gt: 1 } }, { id: { lt: 0 } }] }", "\"s\".\"carrier\" = @p0 AND (\"s\".\"id\" > @p1 OR \"s\".\"id\" < @p2)")]
        [InlineData("{ and: [{ id: { ngt: 1 } }, { id: { nlte: 0 } }] }", "(\"s\".\"id\" <= @p0 AND \"s\".\"id\" > @p1)")]
        [InlineData("{ carrier: { nlike: \"D%\" } }", "NOT (\"s\".\"carrier\" ilike @p0 ESCAPE '\\')")]
        [InlineData("{ carrier: { likecs: \"D%\" } }", "\"s\".\"carrier\" like @p0 ESCAPE '\\'")]
        [InlineData("{ carrier: { ncontainscs: \"x\", startsWith: \"U\", nendsWith: \"S\" } }", "NOT (\"s\".\"carrier\" like @p0) AND \"s\".\"carrier\" ilike @p1 AND NOT (\"s\".\"carrier\" ilike @p2)")]
        [InlineData("{ carrier: { nin: [\"UPS\", \"DHL\"] }, weight: { in: [1.5, 2] } }", "\"s\".\"carrier\" NOT IN (@p0, @p1) AND \"s\".\"weight_kg\" IN (@p2, @p3)")]
        [InlineData("{ weight: { lt: 1 } }", "\"s\".\"weight_kg\" < @p0")]
        [InlineData("{ shipmentCarrier: { eq: \"UPS\" }, unknown: { eq: 1 }, id: { gt: null } }", "\"s\".\"carrier\" = @p0")]
        public void OperatorsGroupsAndNamesGiveTheirSql(string filter, string where)
        {
            var mapper = new SqlStatementMapper<Shipment>(TestModel.Mapper());

            Assert.Equal("SELECT * WHERE " + where, Where(mapper, filter));
        }

        [Fact]
        public void TableAliasesInFiltersCanBeTurnedOff()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper(), new SqlStatementMapperOptions { UseTableAliasesInSqlFilter = false });

            // With aliases off, both the own column and the query-filter column come out
            // unqualified.
            Assert.Equal("SELECT * WHERE \"id\" = @p0 AND \"name\" = @p1", Where(mapper, "{ id: { eq: 1 }, customerName: { eq: \"Ann\" } }"));
        }

        [Fact]
        public void SecondaryFilteringKeepsTheChosenTablesOnly()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());
            var query = mapper.GenerateSqlFilters(Filter("{ customerName: { eq: \"Ann\" }, id: { gt: 5 }, or: [{ customerName: { eq: \"Bo\" } }, { total: { lt: 9 } }] }")).SqlQuery;

            // Only conditions on alias "o" are kept; c.name disappears even from inside the or
            // group, which leaves just o.total there.
            var (where, parameters, clauses) = mapper.GenerateSqlFiltersFromSqlQuery(new() { "o" }, query);

            // The text is unquoted and starts with a space, and parameters restart at p0.
            Assert.Equal(" WHERE o.id > @p0 AND (o.total < @p1)", where);
            // Integer literals are bound as long: 5L and 9L.
            Assert.Equal(new object[] { 5L, 9L }, new[] { "p0", "p1" }.Select(parameters.Get<object>));
            Assert.Equal(2, clauses.Count);
            // Without a query, all three results are null.
            Assert.Equal((null, null, null), mapper.GenerateSqlFiltersFromSqlQuery(new() { "o" }));
        }

        [Fact]
        public void ClausesAreNarrowedAndConvertedToBasicConditions()
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());
            var clauses = mapper.GenerateSqlFilters(Filter("{ and: [{ id: { nin: [3] } }, { customerName: { eq: \"Ann\" } }], total: { gt: 1 } }")).SqlQuery.Clauses;

            // Only the and group is passed in; narrowing to "c" keeps the group but leaves a
            // single condition inside it, c.name.
            var group = Assert.Single(mapper.FilterSqlQueryClauses("where", new() { "c" }, clauses.Take(1).ToList()));
            var nested = Assert.Single(((SqlKata.NestedCondition<SqlKata.Query>)group).Query.Clauses);
            Assert.Equal("c.name", ((SqlKata.BasicCondition)nested).Column);
            Assert.Equal(2, mapper.FilterSqlQueryClauses("where", new() { "c" }, clauses.AsEnumerable().Reverse().ToList()).Count);
            var conditions = mapper.ConvertQueryClausesToBasicConditions(mapper.GenerateSqlFilters(Filter("{ id: { nin: [3] }, total: { gt: 1 } }")).SqlQuery.Clauses);
            // nin becomes a condition with IsNot true, no operator and an array value; gt keeps
            // ">" and the long value 1.
            Assert.Equal(("o.id", true, null), (conditions[0].Column, conditions[0].IsNot, conditions[0].Operator));
            Assert.Equal(new long[] { 3 }, conditions[0].Value);
            Assert.Equal(("o.total", ">", 1L), (conditions[1].Column, conditions[1].Operator, conditions[1].Value));
        }
    }
}
