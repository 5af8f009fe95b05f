/*
 * These tests drive the mapper through a real HotChocolate executor. A resolver pulls the items
 * projection and the filter from the resolver context and stores the compiled SELECT and WHERE
 * texts. Run builds a fresh executor and mapper for each query, fails the test on any GraphQL
 * error and returns both texts. The last tests call the projection search directly, and
 * CompilerTests checks how the Postgres compiler's options and the mapper's compiler settings
 * shape the output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HotChocolate.Execution;
using HotChocolate.Types;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CALLATIA.Db.Tests
{
    public class ResolverTests
    {
        /// <summary>
        /// The page type the resolver returns; only Items has row fields to project.
        /// </summary>
        public class OrderPage
        {
            public int TotalCount { get; set; }
            public List<Order> Items { get; set; } = new();
        }

        // Runs the query through a real executor whose resolver makes the SQL as a back end does.
        private static async Task<(string Select, string Where)> Run(string query)
        {
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper());
            (string, string) sql = default;
            var executor = await new ServiceCollection()
                .AddGraphQL()
                .AddQueryType(d => d.Name("Query").Field("orders")
                    .Argument("input", a => a.Type<AnyType>())
                    .Argument("filter", a => a.Type<AnyType>())
                    .Type<ObjectType<OrderPage>>()
                    .Resolve(context =>
                    {
                        var selections = SqlStatementMapperExtension.ExtractSqlProjectionsFromContext(context, "items");
                        var filters = SqlStatementMapperExtension.ExtractSqlFiltersFromContext(context, "input", "filter");
                        var select = mapper.GenerateSqlQuery(selections, null, null, true, true, "orders").SqlQuery;
                        var where = mapper.GenerateSqlFilters(filters).SqlQuery;
                        sql = (mapper.SqlCompiler.Compile(select).Sql, mapper.SqlCompiler.Compile(where).Sql);
                        return new OrderPage();
                    }))
                .BuildRequestExecutorAsync();
            var result = (await executor.ExecuteAsync(query)).ExpectOperationResult();
            // A null Errors means the query validated and the resolver ran without throwing.
            Assert.Null(result.Errors);
            return sql;
        }

        [Fact]
        public async Task ResolverTakesProjectionAndNestedFilterFromTheContext()
        {
            var (select, where) = await Run("{ orders(input: { filter: { total: { gt: 10 } } }) { totalCount items { note customer { name } } } }");

            // note maps to o.comment, each table's mandatory id is added, and totalCount yields no
            // column.
            Assert.Equal("SELECT o.id AS o_id, o.comment AS o_comment, c.id AS c_id, c.name AS c_name", select);
            Assert.Equal("SELECT * WHERE \"o\".\"total\" > @p0", where);
        }

        [Fact]
        public async Task FragmentsInTheSelectionAreSkipped()
        {
            // Inline and named fragments are skipped, so the note from fragment Row is not
            // selected.
            var (select, _) = await Run("query { orders { ... on OrderPage { totalCount } ...Page items { total ...Row } } } fragment Page on OrderPage { totalCount } fragment Row on Order { note }");

            // Only the mandatory id and total appear, with total under its alias order_total.
            Assert.StartsWith("SELECT o.id AS o_id, o.total AS order_total", select);
        }

        [Fact]
        public async Task NestedFilterWinsAndTopLevelFilterIsTheFallback()
        {
            // When both are given, input.filter wins over the top-level filter.
            Assert.Equal("SELECT * WHERE \"o\".\"id\" = @p0", (await Run("{ orders(input: { filter: { id: { eq: 1 } } }, filter: { total: { eq: 2 } }) { totalCount } }")).Where);
            // An input without a filter falls back to the top-level argument.
            Assert.Equal("SELECT * WHERE \"o\".\"total\" = @p0", (await Run("{ orders(input: { page: 1 }, filter: { total: { eq: 2 } }) { totalCount } }")).Where);
        }

        [Fact]
        public void ProjectionSearchSkipsNestedFieldsWithoutTheTarget()
        {
            var page = SqlQueryTests.Selections("{ totalCount pageInfo { hasNext } items { total } }");
            var rows = SqlQueryTests.Selections("{ total customer { name } }");

            // The search passes over pageInfo and returns the selections under items.
            Assert.Equal("total", ((HotChocolate.Language.FieldNode)SqlStatementMapperExtension.ExtractSqlProjectionsFromSelections(page, "items").Single()).Name.Value);
            // With no items field, the very same list is returned.
            Assert.Same(rows, SqlStatementMapperExtension.ExtractSqlProjectionsFromSelections(rows, "items"));
        }
    }

    public class CompilerTests
    {
        [Fact]
        public void CompilerAndMapperSettingsShapeTheSql()
        {
            var query = new SqlKata.Query().Where("o.id", 1).WhereRaw("o.total > $", 2);
            // With these options columns stay unescaped, parameters are named ":v0", ":v1", and
            // "$" in raw SQL is the placeholder replaced by the next parameter.
            var compiler = new SqlStatementPostgresCompiler(new SqlStatementPostgresCompilerOptions(true, ":v", "$"));

            Assert.Equal("SELECT * WHERE o.id = :v0 AND o.total > :v1", compiler.Compile(query).Sql);
            // After EscapeColumnNames, the builder's column is quoted, but raw SQL text is left as
            // written.
            compiler.EscapeColumnNames();
            Assert.Equal("SELECT * WHERE \"o\".\"id\" = :v0 AND o.total > :v1", compiler.Compile(query).Sql);

            // The mapper builds its compiler from these options, giving the "@f" prefix with
            // unescaped columns.
            var mapper = new SqlStatementMapper<Order>(TestModel.Mapper(), new SqlStatementMapperOptions { SqlCompilerUnescapeColumnNames = true, SqlCompilerParameterPrefix = "@f", SqlCompilerParameterPlaceholder = "$" });
            Assert.Equal("SELECT * WHERE o.id = @f0 AND o.total > @f1", mapper.SqlCompiler.Compile(query).Sql);
        }
    }
}
