using System;
using System.Collections.Generic;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A database server: its connection, the database loaded from it and the frame of its scripts.
    /// </summary>
    public abstract class Server
    {
        #region internal fields

        protected BaseConnection m_ioConnection;
        protected Database m_Database;
        protected List<Database> m_schemaList;

        #endregion

        public BaseConnection Connection
        {
            get { return m_ioConnection; }
        }

        /// <summary>
        /// Makes the database object for the connection's current database, ready to load its schema.
        /// </summary>
        public Database OpenDatabase()
        {
            m_Database = newDbObject();
            m_Database.Name = m_ioConnection.CurrentDB;
            m_Database.m_server = this;
            m_Database.OnCreated();
            m_schemaList = null;
            return m_Database;
        }

        protected abstract Database newDbObject();

        #region script

        /// <summary>
        /// The comment that heads a synchronization script.
        /// </summary>
        public virtual string ScriptHeader(string SourceServerName, SynchOptions SyncOptions, string TargetDB, string SourceDB, bool isUsedByGenerateDataScript)
        {
            string s = string.Format(ResStrHelper.GetResString("SynchronizationScriptHeader"), SourceServerName, SourceDB, TargetDB);
            return "/****** " + s + " " + DateTime.Now + " ******/";
        }

        public abstract string ScriptInit(SynchOptions syncOptions);

        public abstract string ScriptUseDatabase();

        public abstract string BeginTranStatement { get; }

        public abstract string CommitStatement { get; }

        public abstract string Quote(string name);

        #endregion

        public abstract ServerType ServerType { get; }

        public abstract bool HasDatabaseConcept { get; }

        /// <summary>
        /// The schemas and users of the loaded database.
        /// </summary>
        public abstract IList<Database> SchemaList { get; }

        public abstract bool IsSpecificSqlException(Exception e);
    }
}
