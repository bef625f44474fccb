using System;
using System.Collections.Generic;
using System.IO;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Progress;
using SqlServerStandIn;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in-process on a free port, and the caller's steps against it.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public StandIn(string catalogue = "shop.json", bool azure = false)
        {
            Server = new StandInServer(Path.Combine(AppContext.BaseDirectory, catalogue), azure);
            Port = Server.Start(0);
            // The password comes from the catalogue's first login, so the catalogue needs at least
            // one login. Tests can replace it before calling Connect.
            Password = Server.Catalogue.Logins[0].Password;
        }

        public StandInServer Server { get; private set; }

        public int Port { get; private set; }

        public string Password { get; set; }

        public ServerMSSQL Connect(string database = null)
        {
            ServerMSSQL server = new ServerMSSQL();
            // Uses the "host,port" form to point at loopback and the port that Start returned.
            server.Connection.DataSource = "127.0.0.1," + Port;
            server.Connection.Login = "sa";
            server.Connection.Password = Password;
            server.Connection.Timeout = 4;
            // A null database leaves CurrentDB unset.
            server.Connection.Parameters.CurrentDB = database;
            server.Connection.Connect();
            return server;
        }

        public MSSQLDatabase Load(string database, List<DatabaseObject> objects = null, ICommandProgress progress = null)
        {
            return Load(Connect(database), objects, progress);
        }

        public static MSSQLDatabase Load(ServerMSSQL server, List<DatabaseObject> objects = null, ICommandProgress progress = null)
        {
            // The cast throws InvalidCastException if OpenDatabase returns anything other than an
            // MSSQLDatabase.
            MSSQLDatabase database = (MSSQLDatabase)server.OpenDatabase();
            // A fresh Progress stands in when the caller passes none.
            database.LoadSchema(progress ?? new Progress(), objects);
            return database;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
