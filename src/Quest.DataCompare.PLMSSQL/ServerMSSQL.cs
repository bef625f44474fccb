/*
 * Supplies SQL Server specific script fragments and naming rules to the generic Server base:
 * headers, session setup, USE statements, transaction statements and bracket quoting. It owns an
 * MSSQLConnection created in the constructor and reads that connection's IsAzure flag to suppress
 * USE on Azure. SchemaList merges the database's schemas and server users into one cached list.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Helpers;
using DataCompareOptions = Quest.DataCompare.PL.DataCompareOptions;
using System.Data.SqlTypes;
using System.Collections.Generic;

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for ServerMSSQL.
    /// </summary>
    public class ServerMSSQL : Server
    {
        public ServerMSSQL()
        {
            m_ioConnection = new MSSQLConnection();
        }

        public override string ScriptHeader(string SourceServerName, DataCompareOptions.SynchOptions SyncOptions, string TargetDB, string SourceDB, bool isUsedByGenerateDataScript)
        {
            // For data-script generation the header is a T-SQL block comment built from a
            // localized format filled with SourceDB, followed by the local time of generation.
            if (isUsedByGenerateDataScript)
            {
                string s = string.Format(ResStrHelper.GetResString("GenerateDataScriptHeader"), SourceDB);
                return "/****** " + s + " " + DateTime.Now + " ******/";
            }
            else
            {
                return base.ScriptHeader(SourceServerName, SyncOptions, TargetDB, SourceDB, isUsedByGenerateDataScript);
            }
        }

        public override string ScriptInit(DataCompareOptions.SynchOptions syncOptions)
        {
            // XACT_ABORT ON makes SQL Server roll back the whole transaction when a statement
            // raises a run-time error; nothing is set when transactions are ignored.
            if (syncOptions.TransactionType != DataCompareOptions.TranType.Ignore)
            {
                return "SET XACT_ABORT ON";
            }
            else
            {
                return string.Empty;
            }
        }

        public override string ScriptUseDatabase()
        {
            // Azure SQL Database does not accept USE to switch to another database, so an empty
            // string is returned there.
            if (((MSSQLConnection)m_ioConnection).IsAzure)
            {
                return string.Empty;
            }
            return "USE " + Quote(Connection.Parameters.CurrentDB);
        }

        public override string BeginTranStatement
        {
            get { return "BEGIN TRANSACTION"; }
        }

        public override string CommitStatement
        {
            // The GO on the following line ends the batch after the commit.
            get { return "COMMIT TRANSACTION\r\nGO"; }
        }

        public override string Quote(string name)
        {
            if (name == null)
                return string.Empty;

            // Closing brackets are doubled so the name stays one identifier: a]b becomes [a]]b];
            // null yields an empty string rather than [].
            return "[" + name.Replace("]", "]]") + "]";
        }

        public override ServerType ServerType
        {
            get { return ServerType.SQLServer; }
        }

        public override bool HasDatabaseConcept
        {
            get { return true; }
        }

        protected override Database newDbObject()
        {
            return new MSSQLDatabase();
        }

        public override IList<Database> SchemaList
        {
            get
            {
                // Built on first access and cached, schemas first and then server users; later
                // changes to either collection are not reflected.
                if (m_schemaList == null)
                {
                    m_schemaList = new List<Database>();
                    foreach (Database db in m_Database.Schemas)
                        m_schemaList.Add(db);

                    foreach (Database db in m_Database.ServerUsers)
                        m_schemaList.Add(db);
                }
                return m_schemaList;
            }
        }

        public override bool IsSpecificSqlException(Exception e)
        {
            // Only SqlException instances count as server-specific; any other exception returns
            // false.
            return (e is SqlException);
        }
    }
}
