/*
 * Manages a SQL Server connection that detects once whether the server is Azure SQL Database and
 * adapts how it switches and lists databases. Connect opens a fresh unpooled SqlConnection built
 * from the stored login settings and queries the engine edition on first use. On the open
 * connection it then either selects the current database or, on Azure, relies on the catalog in
 * the connection string. Query and command methods call prepareConnection first, which connects on
 * demand and moves to the configured database. Database listing switches to master and restores
 * the previous database afterwards; server messages land in m_sInfoMsg through the InfoMessage
 * handler attached on every open.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.Threading;
using System.Collections;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for MSSQLConnection.
    /// </summary>
    public class MSSQLConnection : PL.BaseConnection
    {
        /// <summary>
        /// Set once checkAzureConnection has run, so later Connect calls keep the IsAzure value
        /// instead of querying the edition again.
        /// </summary>
        private bool m_checked;
        public bool IsAzure { get; set; }

        #region IConnection

        public override string[] GetDBsList()
        {
            prepareConnection();

            if (!IsAzure)
            {

                return getMsSqlDBList();
            }
            else
            {
                return getAzureDBList();
            }

        }

        private string[] getMsSqlDBList()
        {
            // Captured before switching because the finally block needs it to return to the
            // caller's database; null or empty means nothing is restored.
            String currentDb = Parameters.CurrentDB;
            try
            {
                ChangeDatabase("master");
                // HAS_DBACCESS limits the list to databases the current login can open.
                string query = @"SELECT sd.name FROM master.dbo.sysdatabases sd 
WHERE CAST(HAS_DBACCESS(sd.name) AS bit) = 1";
                DataTable dbTable = ExecuteQuery(query);
                string[] arrDBs = new string[dbTable.Rows.Count];
                for (int i = 0; i < dbTable.Rows.Count; i++)
                {
                    arrDBs[i] = (string)dbTable.Rows[i]["name"];
                }
                return arrDBs;
            }
            finally
            {
                if (currentDb != null && currentDb != String.Empty)
                    ChangeDatabase(currentDb);
            }
        }

        private string[] getAzureDBList()
        {

            // Read before ChangeDatabase, because on Azure that call overwrites
            // Parameters.CurrentDB with master.
            String currentDb = Parameters.CurrentDB;
            ChangeDatabase("master");
            try
            {
                // Unlike the on-premises query, this one has no access filter, so every row of
                // master's sysdatabases is returned.
                string query = @"SELECT name FROM master.dbo.sysdatabases";
                DataTable dbTable = ExecuteQuery(query);
                string[] arrDBs = new string[dbTable.Rows.Count];
                for (int i = 0; i < dbTable.Rows.Count; i++)
                {
                    arrDBs[i] = (string)dbTable.Rows[i]["name"];
                }
                return arrDBs;
            }
            finally
            {
                if (!String.IsNullOrEmpty(currentDb))
                    ChangeDatabase(currentDb);
            }
        }

        public override void ChangeDatabase(string Database)
        {
            // Skips the switch when the open connection is already on the requested database, so
            // repeated calls from prepareConnection do nothing once it is selected.
            if (Connection != null && Connection.Database.Equals(Database))
                return;
            // On Azure the database is changed by closing the connection, storing the new name in
            // Parameters.CurrentDB and connecting again.
            if (IsAzure)
            {
                Disconnect();
                Parameters.CurrentDB = Database;
                Connect();
                return;
            }
            base.ChangeDatabase(Database);
        }

        public override void ExecuteNonQuery(string command, IDbTransaction tran)
        {
            prepareConnection();
            using (var oCommand = new SqlCommand(command, Connection))
            {
                oCommand.CommandTimeout = CommandTimeout;
                oCommand.Transaction = (SqlTransaction)tran;
                // Cleared before execution so that only messages raised by this command remain in
                // m_sInfoMsg afterwards.
                m_sInfoMsg = string.Empty;
                oCommand.ExecuteNonQuery();
            }
        }

        public override DataTable ExecuteQuery(string sQuery, SortedList slParameters)
        {
            prepareConnection();
            using (SqlCommand oCommand = new SqlCommand(sQuery, Connection))
            {
                oCommand.CommandTimeout = CommandTimeout;
                // Parameters are added by name in the SortedList's key order; a null list means
                // the query runs without parameters.
                if (slParameters != null)
                {
                    for (int i = 0; i < slParameters.Count; i++)
                    {
                        string sParamName = (string)slParameters.GetKey(i);
                        if (sParamName != null)
                        {
                            oCommand.Parameters.AddWithValue(sParamName, slParameters.GetByIndex(i));
                        }
                    }
                }

                // Fill loads all result rows into a new DataTable, which comes back empty when the
                // query yields no rows.
                using (SqlDataAdapter oAdapter = new SqlDataAdapter(oCommand))
                {
                    DataTable oTable = new DataTable();
                    oAdapter.Fill(oTable);
                    return oTable;
                }
            }
        }

        /// <summary>
        /// Ensures an open connection positioned on the configured database; it is the first step
        /// of each query and command method.
        /// </summary>
        private void prepareConnection()
        {
            if (!Connected)
            {
                Connect();
                // A connection that is still not open after Connect is reported as an
                // ApplicationException carrying the localized CanNotConnect message.
                if (m_idbConnection.State != System.Data.ConnectionState.Open)
                    throw new ApplicationException(ResStrHelper.GetResString("CanNotConnect"));
            }
            if (!string.IsNullOrEmpty(CurrentDB))
            {
                ChangeDatabase(m_ConnectionOptions.CurrentDB);
            }
        }

        #endregion IConnection

        internal void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            // Keeps only the latest message text; each new InfoMessage event replaces the previous
            // one.
            m_sInfoMsg = e.ToString();
        }

        /// <summary>
        /// Builds the connection string from the stored settings. Example: with Windows
        /// authentication, DataSource srv, CurrentDB Sales and Timeout 15 the string is "integrated
        /// security=SSPI;data source=srv;persist security info=False;Pooling=False;Initial
        /// Catalog=Sales;Connection timeout=15;".
        /// </summary>
        private SqlConnection CreateConnection()
        {
            StringBuilder builder = new StringBuilder();
            if (WinAuth)
            {
                builder.Append(string.Format("integrated security=SSPI;data source={0};persist security info=False", DataSource));
            }
            else
            {
                // AppendKeyValuePair adds the separator and quotes the login and password values
                // as connection string syntax requires, so characters such as ; or = inside them
                // cannot split the string.
                DbConnectionStringBuilder.AppendKeyValuePair(builder, "user id", Login);
                builder.Append(string.Format(";data source={0};persist security info=True", DataSource));
                DbConnectionStringBuilder.AppendKeyValuePair(builder, "password", Password);
            }
            // With pooling off, each Open creates a new physical connection and closing it
            // releases that connection instead of returning it to a pool.
            builder.Append(";Pooling=False");
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "Initial Catalog", CurrentDB);
            builder.Append(";Connection timeout=" + Timeout + ";");
            return new SqlConnection(builder.ToString());
        }

        /// <summary>
        /// Always reopens from scratch through createAndOpenConnection. On Azure a second open
        /// follows the edition check and no in-place switch is made; elsewhere setDatabase selects
        /// CurrentDB on the open connection.
        /// </summary>
        public override void Connect()
        {
            createAndOpenConnection();
            if (!m_checked)
            {
                IsAzure = checkAzureConnection();
            }
            if (IsAzure)
                createAndOpenConnection();
            if (!IsAzure) setDatabase();
        }

        private void createAndOpenConnection()
        {
            // Any previous connection is closed first so only one SqlConnection is held at a time;
            // the message handler is attached before Open so it is in place for everything run on
            // the connection.
            Disconnect();
            m_idbConnection = CreateConnection();
            Connection.InfoMessage += Connection_InfoMessage;
            m_idbConnection.Open();
        }

        private bool checkAzureConnection()
        {
            // SERVERPROPERTY('EngineEdition') returns 5 for Azure SQL Database, the only value
            // treated as Azure here.
            string query = "SELECT SERVERPROPERTY('EngineEdition')";
            var cmd = new SqlCommand(query, Connection);
            cmd.CommandTimeout = CommandTimeout;
            var engineEdition = Convert.ToInt32(cmd.ExecuteScalar());
            m_checked = true;
            if (engineEdition == 5)
            {
                return true;
            }
            return false;
        }

        private void setDatabase()
        {
            if (!String.IsNullOrEmpty(CurrentDB))
            {
                try
                {
                    m_idbConnection.ChangeDatabase(CurrentDB);
                }
                catch (SqlException ex)
                {
                    SqlConnection.ClearAllPools();
                    // Fallback when ChangeDatabase fails: after clearing connection pools, a batch
                    // running USE on the bracket-quoted name is tried once, and if that also fails
                    // the original SqlException is rethrown. Quoting doubles ], so a]b becomes
                    // [a]]b].
                    using (var cmd = new SqlCommand("USE [" + CurrentDB.Replace("]", "]]") + "] SET NOCOUNT ON SELECT COUNT(1)", Connection))
                    {
                        cmd.CommandTimeout = CommandTimeout;
                        SqlDataReader r;
                        try
                        {
                            r = cmd.ExecuteReader();
                            r.Read();
                            r.Close();
                        }
                        catch
                        {
                            throw ex;
                        }

                        // Retries the batch and the in-place switch up to 50 times with a
                        // one-second pause after each failure, about 50 seconds at most; the
                        // ChangeDatabase after the loop throws if the database is still
                        // unavailable.
                        for (int i = 0; i < 50; i++)
                        {
                            try
                            {
                                r = cmd.ExecuteReader();
                                r.Read();
                                r.Close();

                                m_idbConnection.ChangeDatabase(CurrentDB);
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(1000);
                            }
                        }
                        m_idbConnection.ChangeDatabase(CurrentDB);
                    }
                }
            }
        }

        public SqlConnection Connection
        {
            get { return (SqlConnection)m_idbConnection; }
        }

        public override System.Data.Common.DbCommand CreateDbCommand(string query, PL.ObjectWithColumns obj)
        {
            // Commands are bound to the current SqlConnection and carry the configured
            // CommandTimeout; no transaction is attached here.
            var cmd = new System.Data.SqlClient.SqlCommand(query, Connection);
            cmd.CommandTimeout = CommandTimeout;
            return cmd;
        }
    }
}
