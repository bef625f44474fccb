/*
 * Loads MSSQLDatabase schemas through StandIn.Load and checks the tree the load builds: server
 * facts, users and schemas, tables with their columns, indexes, foreign keys and triggers, and
 * views. Further cases cover several other behaviours. One loads only the listed objects. One
 * checks that the server's CostLimit is held at 0 during a SQL Server load and restored when the
 * load ends or is cancelled. Others cover Azure loads, SQL Server 2000 databases whose owners are
 * users, and the refusal of a compatibility level that is too low.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.DataCompare.PL;
using Xunit;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    public class SchemaLoadTests
    {
        /// <summary>
        /// Columns are keyed by their bare column name.
        /// </summary>
        private static MSSQLColumn column(MSSQLObjectWithColumns item, string name)
        {
            return (MSSQLColumn)item.Columns[name];
        }

        /// <summary>
        /// Indexes are keyed by the owner's FullName, then a dot, then the index name.
        /// </summary>
        private static MSSQLIndex index(MSSQLObjectWithColumns item, string name)
        {
            return (MSSQLIndex)item.Indexes[item.FullName + "." + name];
        }

        [Fact]
        public void LoadFillsTheSchemaTree()
        {
            using (StandIn sql = new StandIn())
            {
                MSSQLDatabase db = sql.Load("shop");
                Assert.Equal(15, db.ServerVersion.Major);
                Assert.Equal(150, db.CompatibilityLevel);
                Assert.False(db.ServerCaseSensitive);
                // ReadTime is stamped during the load, so it lies within a minute of now.
                Assert.True(DateTime.Now - db.ReadTime < TimeSpan.FromMinutes(1));
                Assert.Equal(new[] { "dbo", "guest", "sales_user" }, db.ServerUsers.Select(u => u.Name));
                Assert.Equal(new[] { "dbo", "sales" }, db.Schemas.Select(s => s.Name));
                Assert.Equal(5, db.Tables.Count);
                // Tables are held in two places: on the database, keyed schema.name across all
                // schemas, and on each schema object. Here dbo holds four of the five tables.
                Assert.Equal(4, ((Database)db.Schemas["dbo"]).Tables.Count);

                MSSQLTable orders = (MSSQLTable)db.Tables["sales.Orders"];
                // A table's Parent is the very schema instance found in db.Schemas.
                Assert.Same(db.Schemas["sales"], orders.Parent);
                Assert.IsNotType<AzureTable>(orders);
                Assert.True(column(orders, "OrderId").Identity);
                Assert.True(column(orders, "LineCount").IsComputed);
                // The default value is kept as the server's text, with its parentheses.
                Assert.Equal("((0))", column(orders, "Total").DataDefault);
                Assert.False(column(orders, "Total").IsNullable);
                Assert.Equal("Varchar(20)", column(orders, "Status").NativeTypeName);
                Assert.Equal((byte)MSSQLDataType.Timestamp, column(orders, "RowVer").XType);

                MSSQLTable customers = (MSSQLTable)db.Tables["dbo.Customers"];
                Assert.Equal("dbo", column(customers, "Phone").XUserTypeSchema);
                Assert.Equal("Geometry.Point", column(customers, "Location").XUserTypeAssembly);

                MSSQLIndex pk = index(customers, "PK_Customers");
                Assert.True(pk.IsPrimaryKey && pk.IsClustered && pk.IsUnique);
                Assert.Equal(MSSQLIndexType.Primary, pk.Type);
                Assert.Equal(90, pk.FillFactor);
                Assert.Equal("PRIMARY", pk.FileGroup);
                // A unique constraint is flagged IsUniqueKey but has the Index type. Here only the
                // primary key has MSSQLIndexType.Primary.
                Assert.True(index(customers, "UQ_Customers_Code").IsUniqueKey);
                Assert.Equal(MSSQLIndexType.Index, index(customers, "UQ_Customers_Code").Type);
                Assert.True(column(customers, "Id").IsInPrimaryKey);

                MSSQLIndex recent = index(orders, "IX_Orders_Recent");
                // Key columns and included columns are kept in separate collections. A key
                // column's descending order is recorded on the column itself as Desc, and the
                // filter predicate is kept as server text in Filer.
                Assert.Equal(new[] { "Updated" }, recent.IndexedColumns.Keys.Cast<string>());
                Assert.Equal(new[] { "Status", "Total" }, recent.IncludedColumns.Keys.Cast<string>());
                Assert.True(column(orders, "Updated").Desc);
                Assert.Equal("([Status]<>'void')", recent.Filer);
                Assert.True(recent.StatsNoRecompute);
                Assert.True(recent.DisallowPageLock);
                Assert.False(recent.DisallowRowLock);
                Assert.Equal(new[] { "CustomerId", "OrderDate" }, index(orders, "IX_Orders_Customer").IndexedColumns.Keys.Cast<string>());

                MSSQLConstraint fk = (MSSQLConstraint)orders.KeysForeign["FK_Orders_Customers"];
                Assert.True(fk.IsEnabled);
                Assert.Equal("dbo", fk.RefTable.Schema);
                Assert.Equal("Customers", fk.RefTable.Name);
                Assert.Equal(new[] { "Id" }, fk.RefColumns.Cast<string>());
                Assert.True(column(orders, "CustomerId").IsInForeignKey);
                // The disabled foreign key on the notes table is still loaded, with IsEnabled
                // false.
                Assert.False(((MSSQLConstraint)((MSSQLTable)db.Tables["dbo.Customer's Notes"]).KeysForeign["FK_Notes_Customers"]).IsEnabled);
                // FKeysFrom on the referenced table gathers the foreign keys of other tables that
                // point at it, including the disabled one.
                Assert.Equal(new[] { "FK_Orders_Customers", "FK_Notes_Customers" }, customers.FKeysFrom.Select(k => k.Name));
                // A second database, loaded from the same StandIn, supplies the two-column case.
                // Columns and RefColumns pair up by position: OrderId with Id, and OrderYear with
                // Year.
                MSSQLConstraint twoColumns = (MSSQLConstraint)((MSSQLTable)sql.Load("archive").Tables["dbo.OldOrderLines"]).KeysForeign["FK_OldOrderLines_OldOrders"];
                Assert.Equal(new[] { "OrderId", "OrderYear" }, twoColumns.Columns.Select(c => c.Name));
                Assert.Equal(new[] { "Id", "Year" }, twoColumns.RefColumns.Cast<string>());

                // Triggers are loaded whether or not they are enabled, and their state is kept in
                // Enabled.
                Assert.True(((MSSQLTrigger)customers.Triggers["trg_Customers_Audit"]).Enabled);
                Assert.False(((MSSQLTrigger)customers.Triggers["trg_Customers_Legacy"]).Enabled);

                MSSQLView view = (MSSQLView)db.Views["sales.vCustomerOrders"];
                Assert.Equal(2, view.Columns.Count);
                // Views carry columns and indexes just as tables do.
                Assert.True(index(view, "IX_vCustomerOrders").IsClustered);
            }
        }

        [Fact]
        public void LoadKeepsToTheObjectFilter()
        {
            using (StandIn sql = new StandIn())
            {
                // The filter names objects by owner and object name. The table name contains a
                // single quote and must still be found.
                List<DatabaseObject> objects = new List<DatabaseObject>
                {
                    new DatabaseObject { OwnerName = "dbo", ObjectName = "Customer's Notes" },
                    new DatabaseObject { OwnerName = "sales", ObjectName = "vCustomerOrders" }
                };
                MSSQLDatabase db = sql.Load("shop", objects);
                // Only the listed objects load, but a loaded table comes with all of its columns,
                // indexes and foreign keys.
                MSSQLTable notes = (MSSQLTable)Assert.Single(db.Tables);
                Assert.Equal("Customer's Notes", notes.Name);
                Assert.Equal(3, notes.Columns.Count);
                Assert.Equal(2, notes.Indexes.Count);
                Assert.Single(notes.KeysForeign);
                Assert.Equal("vCustomerOrders", Assert.Single(db.Views).Name);
            }
        }

        [Fact]
        public void CostLimitIsZeroDuringTheLoadAndSetBackAfterIt()
        {
            using (StandIn sql = new StandIn())
            {
                // The during list collects CostLimit at each caption. This first load expects 0 at
                // every caption and 300 once the load has ended.
                List<int> during = new List<int>();
                sql.Load("shop", null, new Progress { OnCaption = c => during.Add(sql.Server.CostLimit) });
                Assert.All(during, limit => Assert.Equal(0, limit));
                Assert.Equal(300, sql.Server.CostLimit);
                // A cancel requested before the load starts yields no tables and still sets the
                // limit back.
                Assert.Empty(sql.Load("shop", null, new Progress { IsCancellationRequested = true }).Tables);
                Assert.Equal(300, sql.Server.CostLimit);

                Progress progress = new Progress();
                // Cancelling at the caption that mentions tables also leaves no tables loaded.
                progress.OnCaption = c => progress.IsCancellationRequested = c.Contains("tables");
                Assert.Empty(sql.Load("shop", null, progress).Tables);
                Assert.Equal(300, sql.Server.CostLimit);

                MSSQLDatabase cancelled = null;
                progress = new Progress();
                // The lambda captures the variable cancelled, not its current value, so it sees
                // the database that is assigned below before LoadSchema raises any caption.
                progress.OnCaption = c =>
                {
                    if (c.Contains("columns"))
                    {
                        // Recording the limit right after CancelLoad returns shows that it is
                        // already back to 300 by then.
                        cancelled.CancelLoad();
                        during.Add(sql.Server.CostLimit);
                        progress.IsCancellationRequested = true;
                    }
                };
                cancelled = (MSSQLDatabase)sql.Connect("shop").OpenDatabase();
                cancelled.LoadSchema(progress, null);
                // The during list still holds the zeros from the first load, so only its last
                // entry belongs to this run.
                Assert.Equal(300, during.Last());
                Assert.Empty(cancelled.Tables.Cast<MSSQLTable>().SelectMany(t => t.Columns));
            }
        }

        [Fact]
        public void AzureLoadsAzureTablesWithoutFileGroupsAndLeavesTheCostLimit()
        {
            using (StandIn azure = new StandIn(azure: true))
            {
                List<int> during = new List<int>();
                MSSQLDatabase db = azure.Load("shop", null, new Progress { OnCaption = c => during.Add(azure.Server.CostLimit) });
                // On Azure, every table is an AzureTable, no index has a FileGroup, and CostLimit
                // stays at 300 at every caption.
                Assert.All(db.Tables, t => Assert.IsType<AzureTable>(t));
                Assert.All(db.Tables.Cast<MSSQLTable>().SelectMany(t => t.Indexes.Cast<MSSQLIndex>()), i => Assert.Null(i.FileGroup));
                Assert.All(during, limit => Assert.Equal(300, limit));
            }
        }

        [Fact]
        public void SqlServer2000OwnersAreUsers()
        {
            using (StandIn sql2000 = new StandIn("sql2000.json"))
            {
                MSSQLDatabase db = sql2000.Load("legacy");
                Assert.Equal(80, db.CompatibilityLevel);
                // At compatibility level 80 there are no schemas. Tables hang instead under the
                // owning ServerUser, the very instance in db.ServerUsers, and are keyed
                // owner.name, as in clerk.Sales.
                Assert.Empty(db.Schemas);
                MSSQLTable sales = (MSSQLTable)db.Tables["clerk.Sales"];
                Assert.IsType<MSSQLServerUser>(sales.Parent);
                Assert.Same(db.ServerUsers["clerk"], sales.Parent);
                Assert.Equal(3, sales.Columns.Count);
                Assert.True(index(sales, "PK_Sales").IsPrimaryKey);
                Assert.Equal("Products", ((MSSQLConstraint)sales.KeysForeign["FK_Sales_Products"]).RefTable.Name);
                MSSQLTable products = (MSSQLTable)db.Tables["dbo.Products"];
                Assert.Single(products.FKeysFrom);
                Assert.Single(products.Triggers);
                Assert.True(index(products, "IX_Products_Name").IndexPadding);
                Assert.Single(db.Views);
            }
        }

        [Fact]
        public void CompatibilityLevelBelow65FailsTheLoad()
        {
            using (StandIn sql2000 = new StandIn("sql2000.json"))
            {
                // Assert.Throws requires the exact type, so the load must throw a plain Exception.
                // Its message begins with the compatibility level that was found.
                Exception ex = Assert.Throws<Exception>(() => sql2000.Load("ancient"));
                Assert.StartsWith("Database compatibility level is 60.", ex.Message);
            }
        }
    }
}
