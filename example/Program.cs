/*
 * Runs the back end from four command-line arguments: data source, login, password and database.
 * Main connects, lists the server's databases, switches to the named database before OpenDatabase
 * so that the new Database takes that name, loads the whole schema with console progress, and
 * prints each table and view through printObject. It then prints a script frame for that database
 * through print, and disconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PLMSSQL;

namespace Quest.DataCompare.Example
{
    /// <summary>
    /// The back end's caller: connects, lists the databases, loads one database's schema and
    /// prints it, then prints the DDL frame of a synchronisation script for it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than four arguments prints the usage and exits with code 2; any argument after
            // the fourth is ignored.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example <data source> <login> <password> <database>");
                return 2;
            }
            ServerMSSQL server = new ServerMSSQL();
            BaseConnection connection = server.Connection;
            connection.DataSource = args[0];
            connection.Login = args[1];
            connection.Password = args[2];
            connection.Connect();
            // The cast throws InvalidCastException if the server's connection is not an
            // MSSQLConnection.
            Console.WriteLine("Connected to " + args[0] + (((MSSQLConnection)connection).IsAzure ? " (Azure SQL Database)" : string.Empty));
            Console.WriteLine("Databases: " + string.Join(", ", connection.GetDBsList()));

            connection.ChangeDatabase(args[3]);
            Database database = server.OpenDatabase();
            Console.WriteLine("Loading " + database.Name + "...");
            // A null object list loads every table and view, because the load's filter is appended
            // only for a non-empty list.
            database.LoadSchema(new ConsoleProgress(), null);
            Console.WriteLine("Server version " + database.ServerVersion.Value);
            // Tables come before views, and foreach casts each entity to MSSQLObjectWithColumns,
            // so an entity of any other type would throw.
            foreach (MSSQLObjectWithColumns item in database.Tables.Concat(database.Views))
            {
                printObject(item);
            }

            Console.WriteLine();
            SynchOptions options = new SynchOptions { TransactionType = TranType.Transaction, SchemaQualify = true };
            // Views are left out, and ToList gives the List that ForEach needs.
            List<MSSQLTable> tables = database.Tables.Cast<MSSQLTable>().ToList();
            // The database name is passed as both the target and the source, with the data source
            // as the source server.
            Console.WriteLine(server.ScriptHeader(args[0], options, database.Name, database.Name, false));
            Console.WriteLine(server.ScriptUseDatabase());
            Console.WriteLine(server.ScriptInit(options));
            Console.WriteLine(server.BeginTranStatement);
            print(database.ScriptDisableDDLTriggers());
            // Each stage runs over all tables before the next one begins. So every table's
            // triggers and foreign keys are disabled before any primary key index is dropped, and
            // they are enabled again only after all the indexes are created.
            tables.ForEach(t => { print(t.ScriptDisableTriggers()); print(t.ScriptDisableForeignKeys()); });
            tables.ForEach(t => print(t.ScriptDropPrimaryKeyIndexes()));
            tables.ForEach(t => print(t.ScriptCreatePrimaryKeyIndexes()));
            tables.ForEach(t => { print(t.ScriptEnableForeignKeys()); print(t.ScriptEnableTriggers()); });
            print(database.ScriptEnableDDLTriggers());
            Console.WriteLine(server.CommitStatement);
            connection.Disconnect();
            return 0;
        }

        private static void printObject(MSSQLObjectWithColumns item)
        {
            Console.WriteLine((item is MSSQLView ? "View " : "Table ") + item.Parent.Name + "." + item.Name);
            foreach (ObjectColumn column in item.Columns)
            {
                Console.WriteLine("    " + column.Name + " " + column.NativeTypeName + (column.IsNullable ? " NULL" : " NOT NULL"));
            }
            foreach (MSSQLIndex index in item.Indexes)
            {
                Console.WriteLine("    index " + index.Name + (index.IsClustered ? " clustered" : string.Empty) +
                    (index.Type == MSSQLIndexType.Primary ? " primary key" : string.Empty) +
                    " (" + string.Join(", ", index.IndexedColumns.Keys.Cast<string>()) + ")");
            }
            // as gives null for a view, so only tables print foreign keys.
            MSSQLTable table = item as MSSQLTable;
            if (table != null)
            {
                foreach (DatabaseEntity key in table.KeysForeign)
                {
                    Console.WriteLine("    foreign key " + key.Name);
                }
            }
            foreach (DatabaseEntity trigger in item.Triggers)
            {
                Console.WriteLine("    trigger " + trigger.Name);
            }
        }

        private static void print(List<string> statements)
        {
            // Statements are written with no separator, so any line ends must come from the
            // statements themselves.
            statements.ForEach(Console.Write);
        }
    }
}
