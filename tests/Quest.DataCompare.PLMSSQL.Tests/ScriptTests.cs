/*
 * Checks the SQL text that ServerMSSQL, MSSQLTable, AzureTable and MSSQLDatabase produce around a
 * synchronization. This covers the script header and opening lines, switching triggers and foreign
 * keys off and on, and database DDL triggers. It also covers dropping and recreating primary keys
 * and indexes in three styles: SQL Server 2005 and later, SQL Server 2000, and Azure. Schemas come
 * from StandIn loads, and each statement list is compared as one joined string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Xunit;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    public class ScriptTests
    {
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// Joins the statements in list order and turns Environment.NewLine into a plain line feed,
        /// so the expected strings hold on any platform.
        /// </summary>
        private static string join(List<string> statements)
        {
            return string.Concat(statements).Replace(NL, "\n");
        }

        [Fact]
        public void ServerWritesTheScriptFrame()
        {
            using (StandIn sql = new StandIn())
            using (StandIn azure = new StandIn(azure: true))
            {
                ServerMSSQL server = sql.Connect("shop");
                StandIn.Load(server);
                SynchOptions inTransaction = new SynchOptions { TransactionType = TranType.Transaction };
                // The final argument picks the kind of script. True gives a data script that names
                // only the source database. False gives a synchronization script that names the
                // target, then the source server and database.
                Assert.StartsWith("/****** Data script of the database [source] ", server.ScriptHeader("src", inTransaction, "shop", "source", true));
                Assert.StartsWith("/****** Synchronization script of the database [shop] from [src].[source] ", server.ScriptHeader("src", inTransaction, "shop", "source", false));
                // XACT_ABORT is switched on only when a transaction is asked for; with
                // TranType.Ignore, the init text is empty.
                Assert.Equal("SET XACT_ABORT ON", server.ScriptInit(inTransaction));
                Assert.Equal(string.Empty, server.ScriptInit(new SynchOptions { TransactionType = TranType.Ignore }));
                Assert.Equal("USE [shop]", server.ScriptUseDatabase());
                Assert.Equal(string.Empty, azure.Connect("shop").ScriptUseDatabase());
                Assert.Equal("BEGIN TRANSACTION", server.BeginTranStatement);
                // This is compared without the join helper, so CommitStatement must hold a literal
                // carriage return and line feed before GO.
                Assert.Equal("COMMIT TRANSACTION\r\nGO", server.CommitStatement);
                // Quote wraps a name in brackets and doubles each closing bracket inside it.
                Assert.Equal("[a]]b]", server.Quote("a]b"));
                Assert.Equal(ServerType.SQLServer, server.ServerType);
                Assert.True(server.HasDatabaseConcept);
                // SchemaList gives the schemas first and then the users, so dbo appears twice.
                Assert.Equal(new[] { "dbo", "sales", "dbo", "guest", "sales_user" }, server.SchemaList.Select(s => s.Name));
                // A SqlException thrown by a bad statement counts as specific, while an exception
                // of another type does not.
                Assert.True(server.IsSpecificSqlException(Assert.Throws<SqlException>(() => server.Connection.ExecuteNonQuery("bogus"))));
                Assert.False(server.IsSpecificSqlException(new InvalidOperationException()));
            }
        }

        [Fact]
        public void TriggersAndForeignKeysAreSwitchedOffAndOnWhenEnabled()
        {
            using (StandIn sql = new StandIn())
            {
                MSSQLDatabase db = sql.Load("shop");
                MSSQLTable customers = (MSSQLTable)db.Tables["dbo.Customers"];
                // Only trg_Customers_Audit is scripted. The trigger loaded as disabled is left out
                // of both the disable and the enable list. Trigger statements end with a
                // semicolon, but the constraint statements below do not.
                Assert.Equal("ALTER TABLE [dbo].[Customers] DISABLE TRIGGER [trg_Customers_Audit];\n", join(customers.ScriptDisableTriggers()));
                Assert.Equal("ALTER TABLE [dbo].[Customers] ENABLE TRIGGER [trg_Customers_Audit];\n", join(customers.ScriptEnableTriggers()));

                MSSQLTable orders = (MSSQLTable)db.Tables["sales.Orders"];
                MSSQLTable notes = (MSSQLTable)db.Tables["dbo.Customer's Notes"];
                Assert.Equal("ALTER TABLE [sales].[Orders] NOCHECK CONSTRAINT [FK_Orders_Customers]\n", join(orders.ScriptDisableForeignKeys()));
                // The only foreign key on the notes table is disabled, so nothing is scripted for
                // it in either direction.
                Assert.Empty(notes.ScriptDisableForeignKeys());
                Assert.Equal("ALTER TABLE [sales].[Orders] CHECK CONSTRAINT [FK_Orders_Customers]\n", join(orders.ScriptEnableForeignKeys()));
                Assert.Empty(notes.ScriptEnableForeignKeys());
            }
        }

        [Fact]
        public void KeysAndIndexesAreDroppedAndCreatedForSqlServer2005On()
        {
            using (StandIn sql = new StandIn())
            {
                MSSQLTable orders = (MSSQLTable)sql.Load("shop").Tables["sales.Orders"];
                // The primary key is dropped as a constraint and is dropped first. The other
                // indexes are dropped with DROP INDEX ... ON.
                Assert.Equal(
                    "ALTER TABLE [sales].[Orders] DROP CONSTRAINT [PK_Orders]\n" +
                    "DROP INDEX [IX_Orders_Customer] ON [sales].[Orders]\n" +
                    "DROP INDEX [IX_Orders_Recent] ON [sales].[Orders]\n", join(orders.ScriptDropPrimaryKeyIndexes()));
                List<string> create = orders.ScriptCreatePrimaryKeyIndexes();
                // create[2] is the third statement, IX_Orders_Recent. Its loaded flags become
                // options: DisallowPageLock true gives ALLOW_PAGE_LOCKS = OFF, DisallowRowLock
                // false gives ALLOW_ROW_LOCKS = ON, and StatsNoRecompute gives
                // STATISTICS_NORECOMPUTE = ON. Filer becomes the WHERE clause.
                Assert.StartsWith("ALTER TABLE [sales].[Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY  CLUSTERED ([OrderId] ASC)\nWITH (PAD_INDEX = OFF, \nFILLFACTOR = 100, ", join(create));
                Assert.Equal(
                    "CREATE NONCLUSTERED INDEX [IX_Orders_Recent] ON [sales].[Orders]\n" +
                    "([Updated] DESC)\n" +
                    " INCLUDE ([Status],[Total]) \n" +
                    "WHERE ([Status]<>'void')\n" +
                    "WITH (PAD_INDEX = OFF, \nFILLFACTOR = 100, \nIGNORE_DUP_KEY = OFF, \nSTATISTICS_NORECOMPUTE = ON, \nALLOW_ROW_LOCKS = ON, \nALLOW_PAGE_LOCKS = OFF \n) \n" +
                    "ON [PRIMARY]\n\n", create[2].Replace(NL, "\n"));
            }
        }

        [Fact]
        public void SqlServer2000DropsIndexesByTheOldNameAndWritesTheOldOptions()
        {
            using (StandIn sql2000 = new StandIn("sql2000.json"))
            {
                MSSQLTable products = (MSSQLTable)sql2000.Load("legacy").Tables["dbo.Products"];
                // SQL Server 2000 drops an index by its table-qualified name and writes options as
                // bare words after WITH FILLFACTOR. IndexPadding true gives PAD_INDEX.
                Assert.Equal(
                    "ALTER TABLE [dbo].[Products] DROP CONSTRAINT [PK_Products]\n" +
                    "DROP INDEX [dbo].[Products].[IX_Products_Name]\n", join(products.ScriptDropPrimaryKeyIndexes()));
                Assert.Equal(
                    "ALTER TABLE [dbo].[Products] ADD CONSTRAINT [PK_Products] PRIMARY KEY  CLUSTERED ([ProductId] ASC)\n" +
                    "WITH FILLFACTOR = 90\nON [PRIMARY]\n\n" +
                    "CREATE UNIQUE NONCLUSTERED INDEX [IX_Products_Name] ON [dbo].[Products]\n([Name] ASC)\n" +
                    "WITH FILLFACTOR = 70, \nPAD_INDEX, \nIGNORE_DUP_KEY, \nSTATISTICS_NORECOMPUTE\nON [PRIMARY]\n\n", join(products.ScriptCreatePrimaryKeyIndexes()));
            }
        }

        [Fact]
        public void AzureKeepsTheClusteredPrimaryKeyOrTheFirstIndex()
        {
            using (StandIn azure = new StandIn(azure: true))
            {
                MSSQLDatabase db = azure.Load("shop");
                AzureTable customers = (AzureTable)db.Tables["dbo.Customers"];
                // The clustered primary key of Customers is left alone, and only UQ_Customers_Code
                // is dropped and recreated. Its options carry no fill factor, no padding and no
                // filegroup.
                Assert.Equal("ALTER TABLE [dbo].[Customers] DROP CONSTRAINT [UQ_Customers_Code]\n", join(customers.ScriptDropPrimaryKeyIndexes()));
                Assert.Equal(
                    "ALTER TABLE [dbo].[Customers] ADD CONSTRAINT [UQ_Customers_Code] UNIQUE  NONCLUSTERED ([Code] ASC)\n" +
                    "WITH (IGNORE_DUP_KEY = OFF, \nSTATISTICS_NORECOMPUTE = OFF\n) \n\n", join(customers.ScriptCreatePrimaryKeyIndexes()));

                AzureTable log = (AzureTable)db.Tables["dbo.AuditLog"];
                // By the test's name, a table without a clustered primary key keeps its first
                // index. So only IX_AuditLog_Message is dropped, and a single index is recreated.
                Assert.Equal("DROP INDEX [IX_AuditLog_Message] ON [dbo].[AuditLog]\n", join(log.ScriptDropPrimaryKeyIndexes()));
                Assert.StartsWith("CREATE NONCLUSTERED INDEX [IX_AuditLog_Message]", Assert.Single(log.ScriptCreatePrimaryKeyIndexes()));

                AzureTable notes = (AzureTable)db.Tables["dbo.Customer's Notes"];
                Assert.Equal("DROP INDEX [IX_CustomerNotes_Customer] ON [dbo].[Customer's Notes]\n", join(notes.ScriptDropPrimaryKeyIndexes()));
            }
        }

        [Fact]
        public void DatabaseDdlTriggersAreSwitchedOffAndOn()
        {
            using (StandIn sql = new StandIn())
            {
                MSSQLDatabase db = sql.Load("shop");
                // The DDL triggers come in the same order when they are disabled as when they are
                // enabled.
                Assert.Equal("DISABLE TRIGGER [ddl_guard] ON DATABASE;\nDISABLE TRIGGER [ddl_audit] ON DATABASE;\n", join(db.ScriptDisableDDLTriggers()));
                Assert.Equal("ENABLE TRIGGER [ddl_guard] ON DATABASE;\nENABLE TRIGGER [ddl_audit] ON DATABASE;\n", join(db.ScriptEnableDDLTriggers()));
            }
        }
    }
}
