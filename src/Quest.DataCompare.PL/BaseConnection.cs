using System.Collections;
using System.Data;
using System.Data.Common;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A connection to a database server; the provider opens it and runs the statements.
    /// </summary>
    public abstract class BaseConnection
    {
        #region internal fields

        protected IDbConnection m_idbConnection;
        protected string m_sInfoMsg;
        protected ConnectionParameters m_ConnectionOptions = new ConnectionParameters();

        #endregion

        #region public properties

        public ConnectionParameters Parameters
        {
            get { return m_ConnectionOptions; }
        }

        public string CurrentDB
        {
            get { return m_ConnectionOptions.CurrentDB; }
        }

        public string DataSource { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Whether the connection logs in with the Windows account rather than Login and Password.
        /// </summary>
        public bool WinAuth { get; set; }

        /// <summary>
        /// Seconds to wait for the connection to open.
        /// </summary>
        public int Timeout { get; set; } = 15;

        /// <summary>
        /// Seconds to wait for a statement to finish.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;

        public bool Connected
        {
            get { return m_idbConnection != null && m_idbConnection.State == ConnectionState.Open; }
        }

        #endregion

        public abstract void Connect();

        public void Disconnect()
        {
            if (m_idbConnection != null)
            {
                m_idbConnection.Dispose();
                m_idbConnection = null;
            }
        }

        /// <summary>
        /// Makes the database the current one, on the open connection too.
        /// </summary>
        public virtual void ChangeDatabase(string database)
        {
            if (Connected)
            {
                m_idbConnection.ChangeDatabase(database);
            }
            m_ConnectionOptions.CurrentDB = database;
        }

        /// <summary>
        /// The names of the server's databases.
        /// </summary>
        public abstract string[] GetDBsList();

        public DataTable ExecuteQuery(string query)
        {
            return ExecuteQuery(query, null);
        }

        public abstract DataTable ExecuteQuery(string query, SortedList parameters);

        public void ExecuteNonQuery(string command)
        {
            ExecuteNonQuery(command, null);
        }

        public abstract void ExecuteNonQuery(string command, IDbTransaction tran);

        public DbCommand CreateDbCommand(string query)
        {
            return CreateDbCommand(query, null);
        }

        public abstract DbCommand CreateDbCommand(string query, ObjectWithColumns obj);
    }
}
