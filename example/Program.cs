// Hosts CALLATIA.Db in a HotChocolate executor: the orders resolver prints the SQL that a back end
// would run. There is no database, so the page it returns stays empty.
using System;
using System.Collections.Generic;
using System.Linq;
using CALLATIA.Db;
using HotChocolate;
using HotChocolate.Execution;
using HotChocolate.Language;
using HotChocolate.Resolvers;
using HotChocolate.Types;
using Microsoft.Extensions.DependencyInjection;
using syntax.DbFx.Attributes;

// The first command-line argument, when given, replaces this query; the default nests the filter
// under input.filter and combines a range on total, a startsWith on customerName and an or group
// of two alternatives.
var query = args.Length > 0 ? args[0] : """
    { orders(input: { filter: { total: { gte: 10, lte: 500 }, customerName: { startsWith: "A" },
        or: [{ status: { eq: "open" } }, { placedOn: { gt: "2024-01-01" } }] } }) {
        totalCount items { placedOn total customer { name } } } }
    """;

// The table list and the per-type property-to-column dictionaries are handed to the mapper
// alongside the attributes on Order and Customer below; MappingTests shows that an annotated
// non-virtual table left out of the list makes this constructor throw KeyNotFoundException.
var contextMapper = new DbContextMapper(
    new List<string> { "orders", "customers" },
    new Dictionary<Type, Dictionary<string, string>>
    {
        [typeof(Order)] = new() { ["Id"] = "id", ["CustomerId"] = "customer_id", ["Status"] = "status", ["Total"] = "total", ["PlacedOn"] = "order_date" },
        [typeof(Customer)] = new() { ["Id"] = "id", ["Name"] = "name" },
    });
// The local function ResolveOrders captures this one Order mapper, so every request uses the same
// mapper.
var mapper = new SqlStatementMapper<Order>(contextMapper);

var executor = await new ServiceCollection()
    .AddGraphQL()
    .AddType(new InputObjectType(d => d.Name("OrdersInput").Field("filter").Type<AnyType>()))
    .AddQueryType(d => d.Name("Query").Field("orders")
        .Argument("input", a => a.Type(new NamedTypeNode("OrdersInput")))
        .Argument("filter", a => a.Type<AnyType>())
        .Type<ObjectType<OrderPage>>()
        .Resolve(ResolveOrders))
    .BuildRequestExecutorAsync();

var result = (await executor.ExecuteAsync(query)).ExpectOperationResult();
foreach (var error in result.Errors ?? Array.Empty<IError>())
{
    Console.WriteLine($"error: {error.Message}");
}
Console.WriteLine(result.ToJson());
// The exit code is 0 only when the result carries no errors, otherwise 1.
return result.Errors is null ? 0 : 1;

OrderPage ResolveOrders(IResolverContext context)
{
    // Only the sub-selections of "items" become columns, so totalCount is never mapped.
    var selections = SqlStatementMapperExtension.ExtractSqlProjectionsFromContext(context, "items");
    // input.filter is read first and the top-level filter argument is the fallback, as
    // NestedFilterWinsAndTopLevelFilterIsTheFallback shows.
    var filters = SqlStatementMapperExtension.ExtractSqlFiltersFromContext(context, "input", "filter");
    var select = mapper.GenerateSqlQuery(selections, null, null, true, true, "orders").SqlQuery;
    var where = mapper.GenerateSqlFilters(filters);
    Console.WriteLine(mapper.SqlCompiler.Compile(select).Sql);
    // The compiled filter starts with "SELECT *", so removing it leaves just the WHERE part,
    // including conditions on c as well as o.
    Console.WriteLine($"where, all tables:{mapper.SqlCompiler.Compile(where.SqlQuery).Sql.Replace("SELECT *", "")}");
    var rootAlias = contextMapper.GetTableAlias(typeof(Order));
    // Conditions on aliases other than "o" are dropped, so the customerName condition on c.name is
    // missing from this text, and the remaining parameters are renumbered from p0; the clause list
    // is discarded.
    var (whereText, parameters, _) = mapper.GenerateSqlFiltersFromSqlQuery(new() { rootAlias }, where.SqlQuery);
    Console.WriteLine($"where, table {rootAlias}:{whereText}");
    // When no query is passed, the mapper returns null parameters (see
    // SecondaryFilteringKeepsTheChosenTablesOnly), hence the empty fallback.
    foreach (var name in parameters?.ParameterNames ?? Enumerable.Empty<string>())
    {
        Console.WriteLine($"  @{name} = {parameters.Get<object>(name)}");
    }
    // Nothing is executed, so the page always comes back empty.
    return new OrderPage();
}

/// <summary>
/// The prefix "o_" gives selected columns aliases such as o.id AS o_id.
/// </summary>
[TableAlias(Name = "orders", Alias = "o", ColumnAliasPrefix = "o_")]
public class Order
{
    /// <summary>
    /// IsMandatory makes id selected even when the query does not ask for it; SqlQueryTests shows
    /// it placed first.
    /// </summary>
    [ColumnAlias(Name = "id", IsMandatory = true, Order = 1)]
    public int Id { get; set; }

    [ColumnAlias(Name = "customer_id")]
    public int CustomerId { get; set; }

    [ColumnAlias(Name = "status")]
    public string Status { get; set; } = "";

    [ColumnAlias(Name = "total")]
    public decimal Total { get; set; }

    /// <summary>
    /// Filters and selections use placedOn, which resolves to the order_date column.
    /// </summary>
    [GraphQLName("placedOn")]
    [ColumnAlias(Name = "order_date")]
    public DateTime PlacedOn { get; set; }

    /// <summary>
    /// The relation map joins orders.customer_id to customers.id, so selecting customer { name }
    /// adds customer columns under the alias c.
    /// </summary>
    [GraphQLName("customer")]
    [TableMapping(RelatedTableType = typeof(Customer), RelationsMap = "customer_id = id")]
    public Customer? Customer { get; set; }

    /// <summary>
    /// No column backs this property; the customerName filter key becomes a condition on c.name.
    /// </summary>
    [QueryFilter(TableType = typeof(Customer), ColumnName = "name", FilterName = "customerName")]
    public string? CustomerName { get; set; }
}

[TableAlias(Name = "customers", Alias = "c", ColumnAliasPrefix = "c_")]
public class Customer
{
    [ColumnAlias(Name = "id", IsMandatory = true, Order = 1)]
    public int Id { get; set; }

    [ColumnAlias(Name = "name")]
    public string Name { get; set; } = "";
}

public class OrderPage
{
    public int TotalCount { get; set; }
    public List<Order> Items { get; set; } = new();
}
