/*
 * These tests check the lookups DbContextMapper builds from the annotated model classes together
 * with the supplied table and column lists, or from an Entity Framework context or context
 * factory. They cover table names and aliases, relations and their join columns, GraphQL-to-column
 * naming, mandatory fields and query filters. Further tests cover what happens when the lists
 * leave a table or a type out. One test races two threads on the first lookups of a fresh mapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CALLATIA.Db.Tests
{
    public class MappingTests
    {
        [Fact]
        public void MapperReadsTheAnnotatedModelFromSuppliedLists()
        {
            var mapper = TestModel.Mapper();

            Assert.Equal("orders", mapper.GetTableName(typeof(Order)));
            Assert.Equal("o", mapper.GetTableAlias(typeof(Order)));
            // Lookup by table name ignores case: "CUSTOMERS" finds the customers table.
            Assert.Equal(typeof(Customer), mapper.GetTablePropsByTableName("CUSTOMERS").Single().Type);
            var relation = Assert.Single(mapper.GetTableProps(typeof(Order)).Relations);
            // The virtual column name is the GraphQL name "customer", and both aliases of the join
            // come from the two classes' TableAlias attributes.
            Assert.Equal(("customer", "customers", "c"), (relation.VirtualColumnName, relation.RelatedTableName, relation.RelatedTableAlias));
            var join = Assert.Single(relation.RelationMap);
            // The map "customer_id = id" splits into local o.customer_id, the operator and foreign
            // c.id.
            Assert.Equal(("o", "customer_id", "=", "c", "id"), (join.LocalRelationTableAlias, join.LocalRelationColumnName, join.RelationOperator, join.ForeignRelationTableAlias, join.ForeignRelationColumnName));
            // The property name "Customer" and, in the concurrency test, "customer" both find the
            // relation.
            Assert.Equal(typeof(Customer), mapper.GetRelatedTableTypeByVirtualColumnName(typeof(Order), "Customer"));
            Assert.Equal("customer_id", mapper.GetColumnName(typeof(Order), "CustomerId"));
            // The camel-case field name works here, and the column comes from the [Column]
            // attribute rather than ColumnAlias.
            Assert.Equal("created_date", mapper.GetColumnProps(typeof(Order), "createdDate").Name);
            Assert.Equal("comment", mapper.GetFieldNameFromGraphQlColumnName(typeof(Order), "note"));
            // Only Id is mandatory; Shipment has none, so the result is null, not an empty map.
            Assert.Equal(new[] { "id" }, mapper.GetMandatoryFields(typeof(Order)).Keys);
            Assert.Null(mapper.GetMandatoryFields(typeof(Shipment)));
            var filter = mapper.GetQueryFilterProps(typeof(Order), "customerName");
            Assert.Equal(("name", typeof(Customer), "CustomerName"), (filter.ColumnName, filter.TableType, filter.FieldName));
            // A table marked Ignored yields no props at all.
            Assert.Null(mapper.GetTableProps(typeof(ArchivedOrder)));
        }

        [Fact]
        public void LazyLookupsAreCompleteForConcurrentFirstCallers()
        {
            for (var round = 0; round < 100; round++)
            {
                // Each round needs a new mapper so that both threads make its very first lookups.
                var mapper = TestModel.Mapper();
                // The barrier releases both threads together so they reach the lookups at the same
                // moment.
                var barrier = new Barrier(2);

                void FirstCall()
                {
                    barrier.SignalAndWait();
                    Assert.Equal(typeof(Customer), mapper.GetRelatedTableTypeByVirtualColumnName(typeof(Order), "customer"));
                    Assert.Equal("comment", mapper.GetFieldNameFromGraphQlColumnName(typeof(Order), "note"));
                }

                // LongRunning asks for dedicated threads, so both tasks can wait at the barrier at
                // once.
                Task.WaitAll(Task.Factory.StartNew(FirstCall, TaskCreationOptions.LongRunning), Task.Factory.StartNew(FirstCall, TaskCreationOptions.LongRunning));
            }
        }

        [Fact]
        public void NonVirtualTableMissingFromTheListStopsConstruction()
        {
            var tables = TestModel.Tables;
            // Tables builds a new list on each access, so removing shipments affects only this
            // test.
            tables.Remove("shipments");

            Assert.Throws<KeyNotFoundException>(() => new DbContextMapper(tables, TestModel.Columns));
        }

        [Fact]
        public void TypeMissingFromTheColumnListsOnlyWarnsAndKeepsItsColumns()
        {
            var columns = TestModel.Columns;
            columns.Remove(typeof(Shipment));

            var mapper = new DbContextMapper(TestModel.Tables, columns);

            // Although Shipment is missing from the column dictionary, its Carrier column still
            // resolves.
            Assert.Equal("carrier", mapper.GetColumnName(typeof(Shipment), "Carrier"));
        }

        [Fact]
        public void NamelessVirtualTableIsLookedUpLikeAnyOther()
        {
            var mapper = TestModel.Mapper();

            // A virtual table without a name has a null table name, but its alias and columns
            // resolve.
            Assert.Null(mapper.GetTableName(typeof(OrderSummary)));
            Assert.Equal("v", mapper.GetTableAlias(typeof(OrderSummary)));
            Assert.Equal("order_count", mapper.GetColumnName(typeof(OrderSummary), "OrderCount"));
        }

        [Fact]
        public void ColumnNamesComeBackAsFieldNamesWhenAsked()
        {
            var mapper = TestModel.Mapper();

            // With true the names come back as camel-case field names, with false as column names.
            Assert.Contains("customerId", mapper.GetColumnNames(typeof(Order), true));
            Assert.Contains("customer_id", mapper.GetColumnNames(typeof(Order), false));
        }

        [Fact]
        public void MapperReadsTablesFromTheEntityFrameworkModel()
        {
            var fromContext = new DbContextMapper(new ShopContext());
            var fromFactory = new DbContextMapper(new ShopContextFactory());

            // OrmMapper.EntityFramework asks for the table name as the EF model maps it.
            Assert.Equal("orders", fromContext.GetTableName(typeof(Order), OrmMapper.EntityFramework));
            Assert.Equal("customers", fromFactory.GetTableName(typeof(Customer), OrmMapper.EntityFramework));
            Assert.Equal("c", fromFactory.GetTableAlias(typeof(Customer)));
        }

        /// <summary>
        /// The factory hands the mapper a fresh ShopContext for each CreateDbContext call.
        /// </summary>
        private class ShopContextFactory : IDbContextFactory<DbContext>
        {
            public DbContext CreateDbContext() => new ShopContext();
        }
    }
}
