// A stand-in for Microsoft SQL Server: listens on the loopback address and serves each client in a TdsSession.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A SQL Server that System.Data.SqlClient can talk to, answering from a catalogue file.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private TcpListener m_listener;

        /// <param name="cataloguePath">The JSON catalogue of logins and databases.</param>
        /// <param name="azure">Whether the server is Azure SQL Database (engine edition 5, no USE).</param>
        public StandInServer(string cataloguePath, bool azure)
        {
            Catalogue = Catalogue.Load(cataloguePath);
            IsAzure = azure;
            CostLimit = Catalogue.CostLimit;
        }

        public Catalogue Catalogue { get; private set; }

        public bool IsAzure { get; private set; }

        /// <summary>
        /// The server's query governor cost limit, which sp_configure sets.
        /// </summary>
        public int CostLimit { get; set; }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free port.
        /// </summary>
        /// <returns>The port it listens on.</returns>
        public int Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(acceptClients) { IsBackground = true }.Start();
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        private void acceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                TdsSession session = new TdsSession(this, client);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }
}
