/*
 * These are the annotated classes every mapper test shares: orders with a relation, a query
 * filter, a renamed field and an EF column, customers, shipments, a virtual nameless summary and
 * an ignored archive. TestModel builds a DbContextMapper from freshly created table and column
 * lists, so a test may edit its copy. ShopContext maps the same classes through EF Core for the
 * tests that build the mapper from a context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using CALLATIA.Db;
using HotChocolate;
using Microsoft.EntityFrameworkCore;
using syntax.DbFx.Attributes;

namespace CALLATIA.Db.Tests
{
    // The mapper scans every loaded assembly, so these classes form the one model that every test's
    // mapper is given whole (TestModel.Tables and TestModel.Columns).
    [TableAlias(Name = "orders", Alias = "o", ColumnAliasPrefix = "o_")]
    public class Order
    {
        /// <summary>
        /// Mandatory with Order 1, so o.id AS o_id leads every Order select.
        /// </summary>
        [ColumnAlias(Name = "id", IsMandatory = true, Order = 1)]
        public int Id { get; set; }

        [ColumnAlias(Name = "customer_id")]
        public int CustomerId { get; set; }

        /// <summary>
        /// The explicit alias replaces the prefixed default, giving o.total AS order_total.
        /// </summary>
        [ColumnAlias(Name = "total", Alias = "order_total")]
        public double Total { get; set; }

        /// <summary>
        /// The EF Column attribute names this column; MappingTests shows the mapper reads it too.
        /// </summary>
        [Column("created_date")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Filters and selections use "note", which maps to the comment column.
        /// </summary>
        [GraphQLName("note")]
        [ColumnAlias(Name = "comment")]
        public string? Comment { get; set; }

        [GraphQLName("customer")]
        [TableMapping(RelatedTableType = typeof(Customer), RelationsMap = "customer_id = id")]
        public Customer? Customer { get; set; }

        /// <summary>
        /// This property is filter-only, mapped to customers.name through the customerName key.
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
        public string? Name { get; set; }
    }

    [TableAlias(Name = "shipments", Alias = "s")]
    public class Shipment
    {
        [ColumnAlias(Name = "id")]
        public int Id { get; set; }

        [ColumnAlias(Name = "carrier")]
        public string? Carrier { get; set; }

        /// <summary>
        /// The filter key "weight" reaches the weight_kg column.
        /// </summary>
        [GraphQLName("weight")]
        [ColumnAlias(Name = "weight_kg")]
        public double WeightKg { get; set; }
    }

    // Virtual and nameless: no table in the database, looked up by type like any other.
    [TableAlias(ManifestationType = TableManifestationType.Virtual, Alias = "v")]
    public class OrderSummary
    {
        [ColumnAlias(Name = "order_count")]
        public int OrderCount { get; set; }

        // A relation with no virtual column name: left out of the relation lookup.
        [TableMapping(RelatedTableType = typeof(Order))]
        public Order? LastOrder { get; set; }
    }

    // Ignored: skipped by the mapper although no table list names it.
    [TableAlias(Name = "archive", TableHandlingMode = TableHandlingMode.Ignored)]
    public class ArchivedOrder
    {
        [ColumnAlias(Name = "id")]
        public int Id { get; set; }
    }

    public static class TestModel
    {
        /// <summary>
        /// A new list on each access lets a test remove entries without affecting the others.
        /// </summary>
        public static List<string> Tables => new() { "orders", "customers", "shipments" };

        /// <summary>
        /// A new dictionary on each access, for the same reason as Tables.
        /// </summary>
        public static Dictionary<Type, Dictionary<string, string>> Columns => new()
        {
            [typeof(Order)] = new() { ["Id"] = "id", ["CustomerId"] = "customer_id", ["Total"] = "total", ["CreatedDate"] = "created_date", ["Comment"] = "comment" },
            [typeof(Customer)] = new() { ["Id"] = "id", ["Name"] = "name" },
            [typeof(Shipment)] = new() { ["Id"] = "id", ["Carrier"] = "carrier", ["WeightKg"] = "weight_kg" },
        };

        public static DbContextMapper Mapper() => new(Tables, Columns);
    }

    public class ShopContext : DbContext
    {
        /// <summary>
        /// The Npgsql provider is configured; the mapper tests only read table names from this
        /// context's model.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseNpgsql("Host=localhost;Database=shop");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // CustomerName has no column, so it is excluded from the EF model, where it would
            // otherwise be mapped by convention.
            modelBuilder.Entity<Order>().ToTable("orders").Ignore(x => x.CustomerName);
            modelBuilder.Entity<Customer>().ToTable("customers");
            modelBuilder.Entity<Shipment>().ToTable("shipments");
        }
    }
}
