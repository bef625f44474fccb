// A stand-in for Microsoft SQL Server: starts the TDS listener on the loopback address.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <catalogue.json> <port> [--azure]");
                return 2;
            }
            bool azure = Array.IndexOf(args, "--azure") >= 0;
            StandInServer server = new StandInServer(args[0], azure);
            int port = server.Start(int.Parse(args[1]));
            Console.WriteLine("SQL Server stand-in" + (azure ? " (Azure SQL Database)" : string.Empty) + " listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
