/*
 * Exercises MSSQLConnection through connections that StandIn hands out, one for plain SQL Server
 * and one for Azure. The tests cover connecting and disconnecting, login and database failures,
 * listing databases, switching databases and running statements. Each test opens its StandIn
 * objects in using blocks, so they are disposed when the test ends. Failures are checked by the
 * Number of the SqlException that is thrown.
 */
using System.Data.SqlClient;
using Xunit;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectDetectsAzureAndDisconnects()
        {
            using (StandIn sql = new StandIn())
            using (StandIn azure = new StandIn(azure: true))
            {
                MSSQLConnection connection = (MSSQLConnection)sql.Connect("shop").Connection;
                Assert.True(connection.Connected);
                Assert.False(connection.IsAzure);
                Assert.Equal("shop", connection.Connection.Database);
                connection.Disconnect();
                Assert.False(connection.Connected);

                // The password holds a semicolon and a connection-string keyword. The login's
                // stored password is set to the same whole string, so the connect succeeds only if
                // the value reaches the login check intact rather than being split into a further
                // setting.
                sql.Password = "Shop;Pooling=True";
                sql.Server.Catalogue.Logins[0].Password = sql.Password;
                Assert.True(sql.Connect("shop").Connection.Connected);

                // IsAzure is true only on the connection from the StandIn built with azure: true.
                Assert.True(((MSSQLConnection)azure.Connect("shop").Connection).IsAzure);
            }
        }

        [Fact]
        public void ConnectFailsForAWrongPasswordOrAnUnknownDatabase()
        {
            using (StandIn sql = new StandIn())
            {
                // The unknown database is tried while the password is still right, so 4060 cannot
                // come from the login. The wrong password is then tried against a database that
                // does exist.
                Assert.Equal(4060, Assert.Throws<SqlException>(() => sql.Connect("nosuchdb")).Number);
                sql.Password = "wrong";
                Assert.Equal(18456, Assert.Throws<SqlException>(() => sql.Connect("shop")).Number);
            }
        }

        [Fact]
        public void GetDBsListLeavesOutDatabasesTheLoginMayNotOpenAndComesBack()
        {
            using (StandIn sql = new StandIn())
            using (StandIn azure = new StandIn(azure: true))
            {
                MSSQLConnection connection = (MSSQLConnection)sql.Connect("shop").Connection;
                // The SQL Server list lacks payroll, which the Azure list below includes.
                Assert.Equal(new[] { "master", "shop", "archive" }, connection.GetDBsList());
                // Listing leaves the connection on the database it started in, and CurrentDB
                // reports that same database.
                Assert.Equal("shop", connection.Connection.Database);
                Assert.Equal("shop", connection.CurrentDB);

                MSSQLConnection azureConnection = (MSSQLConnection)azure.Connect("shop").Connection;
                Assert.Equal(new[] { "master", "shop", "archive", "payroll" }, azureConnection.GetDBsList());
                Assert.Equal("shop", azureConnection.Connection.Database);
            }
        }

        [Fact]
        public void ChangeDatabaseUsesUseOnSqlServerAndReconnectsOnAzure()
        {
            using (StandIn sql = new StandIn())
            using (StandIn azure = new StandIn(azure: true))
            {
                MSSQLConnection connection = (MSSQLConnection)sql.Connect("shop").Connection;
                connection.ChangeDatabase("archive");
                Assert.Equal("archive", connection.Connection.Database);
                // The two server kinds fail differently: SQL Server gives 911 here, while Azure
                // gives 4060, the number a fresh Connect to an unknown database gives.
                Assert.Equal(911, Assert.Throws<SqlException>(() => connection.ChangeDatabase("nosuchdb")).Number);

                MSSQLConnection azureConnection = (MSSQLConnection)azure.Connect("shop").Connection;
                azureConnection.ChangeDatabase("archive");
                Assert.Equal("archive", azureConnection.Connection.Database);
                Assert.Equal(4060, Assert.Throws<SqlException>(() => azureConnection.ChangeDatabase("nosuchdb")).Number);
            }
        }

        [Fact]
        public void ExecuteQueryAndExecuteNonQueryRunStatementsAndSurfaceErrors()
        {
            using (StandIn sql = new StandIn())
            {
                MSSQLConnection connection = (MSSQLConnection)sql.Connect("shop").Connection;
                // The version text read here matches the ServerVersion.Major of 15 that a schema
                // load reports.
                Assert.Equal("15.0.2000.5", connection.ExecuteQuery("SELECT SERVERPROPERTY('productversion')").Rows[0][0]);
                connection.ExecuteNonQuery("EXEC sp_configure 'query governor cost limit', '42'");
                // An sp_configure statement run through ExecuteNonQuery changes the server's
                // CostLimit, which the schema-load tests read back.
                Assert.Equal(42, sql.Server.CostLimit);
                Assert.Equal(208, Assert.Throws<SqlException>(() => connection.ExecuteNonQuery("select top 1 * from [dbo].[Nothing] where 1 = 1")).Number);
            }
        }
    }
}
