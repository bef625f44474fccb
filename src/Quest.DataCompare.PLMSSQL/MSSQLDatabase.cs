/*
 * Loads the schema tree of one SQL Server database for comparison. FillSchema first reads the
 * server version, compatibility level and case sensitivity, then reads users, schemas, tables,
 * views, columns, indexes, foreign keys and triggers in that order. Each step finds its parent
 * objects through an "owner.name" key built from objects read in earlier steps. Outside Azure, the
 * query governor cost limit is set to 0 for the load, and restoreCostLimit writes it back from
 * FillSchema's finally block and from CancelCurrentDbCommand. getUserType caches user-defined type
 * rows so that column types can be given schema and assembly names after the column reader closes.
 * The database DDL triggers collected last feed the two trigger scripting methods.
 */
using System;
using System.Collections.Generic;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.PL.Enumerators;
using System.Text;
using System.Data;
using Quest.DataCompare.PL.Helpers;
using System.Data.Common;

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Database subclass for SQL Server and Azure SQL. FillSchema fills its state, and the
    /// compatibility level read there decides whether owner lookups go through schemas or through
    /// users.
    /// </summary>
    public class MSSQLDatabase : Quest.DataCompare.PL.Database
    {
        /// <summary>
        /// Backing field for CompatibilityLevel. At level 90 and above, owners are resolved as
        /// schemas instead of users.
        /// </summary>
        private byte m_nCompatibilityLevel;
        /// <summary>
        /// Backing field for ServerCaseSensitive, filled from the case test in the database-options
        /// query.
        /// </summary>
        private bool m_ServerCaseSensitive;
        /// <summary>
        /// Cache of user-defined types keyed by user_type_id. Null means getUserType has not loaded
        /// it yet; once filled, later calls on this object reuse it.
        /// </summary>
        Dictionary<int, UserDefineType> m_userDefinedTypes = null;
        /// <summary>
        /// One row of the user-defined type query kept by getUserType: the type id and name, the
        /// name of its schema, and the assembly_class value for types that have an assembly (left
        /// null otherwise).
        /// </summary>
        private class UserDefineType
        {
            public int TypeId { get; set; }
            public string TypeName { get; set; }
            public string SchemaType { get; set; }
            public string AssemblyName { get; set; }
        }

        /// <summary>
        /// Value read before the load set 'query governor cost limit' to 0. restoreCostLimit writes
        /// it back, and a value of 0 or less means nothing is written.
        /// </summary>
        private int m_serverThreshold;
        /// <summary>
        /// Writes the saved cost limit back before cancelling, so an interrupted load does not
        /// leave the server's limit at 0.
        /// </summary>
        protected override void CancelCurrentDbCommand()
        {
            restoreCostLimit(m_serverThreshold);
            base.CancelCurrentDbCommand();
        }

        /// <summary>
        /// Builds a filter format string for one object, where {0} takes the owner expression and
        /// {1} the name expression. Single quotes are doubled so they stay inside the SQL literals:
        /// owner dbo with name a'b gives " ( {0} = 'dbo' AND {1} = 'a''b')". Every CombineQuery
        /// call below passes the owner expression first and the name expression second, in that
        /// same order.
        /// </summary>
        protected override string GetFilterClauseObjectName(DatabaseObject databaseObject)
        {
            return " ( {0} = '" + databaseObject.OwnerName.Replace("'", "''") + "' AND {1} = '" +
                databaseObject.ObjectName.Replace("'", "''") + "')";
        }

        /// <summary>
		/// Loads data to database schema tree.
		/// </summary>
		protected override void FillSchema(ICommandProgress plProgress, List<DatabaseObject> objectList)
		{
            // Connects on demand, so FillSchema can be called while the connection is closed.
            if (Connection.Connected == false)
    			Connection.Connect();

			string strQuery = string.Empty;

            // Azure skips the cost-limit change, and restoreCostLimit also skips Azure, so
            // changing and restoring stay in step.
            if (!IsAzure)
            {
                try
                {
                    // The SELECT comes before the EXEC in this batch, so the config value is read
                    // before the cost limit is changed. RECONFIGURE WITH OVERRIDE then applies the
                    // new limit of 0.
                    strQuery =
                        " SELECT [value] as serverthreshold" +
                        " FROM master..syscurconfigs" +
                        " WHERE config = 1545 " + 
                        " EXEC sp_configure 'query governor cost limit', '0' " +
                        " RECONFIGURE WITH OVERRIDE ";
                    // A cancellation here returns before anything on the server has been changed.
                    if (plProgress.IsCancellationRequested) return;
                    using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                    using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                    {
                        if (rDescr.Read())
                        {
                            // If no row comes back, m_serverThreshold keeps its earlier value.
                            m_serverThreshold = rDescr.GetInt32(0); 
                        }
                    }

                }
                catch
                {
                    /*unable to set Query Governor CostLimit property, continue to export, just set the warning in log*/
                    Settings.LogWarning("Database " + NameQuoted + ". \"sp_configure 'query governor cost limit'\" was failed");
                }
            }

            try
            {
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Connecting"));

                Settings.LogInfo(Settings.Log__ReadingServerParameters);

                // productversion comes back as a string and goes into ServerVersion.Value.
                // ServerVersion.Major then chooses, for the rest of the method, between the
                // catalog-view queries (9 and above) and the older system-table queries.
                strQuery = @" SELECT SERVERPROPERTY('productversion') ";

                // Get Server Version
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    if (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        this.ServerVersion.Value = rDescr.GetString(0);
                    }
                }

                // Major 10 and above read compatibility_level from sys.databases; older servers
                // read cmptlevel from master..sysdatabases. The case column is true when N'A' and
                // N'a' compare unequal under the collation the query runs with. The database name
                // is quoted by doubling single quotes.
                if (this.ServerVersion.Major >= 10)
                {   // sql server 2008
                    strQuery = @" SELECT getdate() AS readtime,  db.compatibility_level,  CONVERT (bit, (CASE WHEN (N'A' != N'a') THEN 1 ELSE 0 END)) AS casesensitive  FROM sys.databases db  WHERE db.name = N'" + this.Name.Replace("'", "''") + @"' ";
                }
                else
                {
                    strQuery = @" SELECT getdate() AS readtime,  db.cmptlevel,  CONVERT (bit, (CASE WHEN (N'A' != N'a') THEN 1 ELSE 0 END)) AS casesensitive  FROM master..sysdatabases db  WHERE db.name = N'" + this.Name.Replace("'", "''") + @"' ";
                }

                // Read database options & parameters
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    // If no row matches the database name, ReadTime, CompatibilityLevel and
                    // ServerCaseSensitive keep their earlier values. On a new object
                    // CompatibilityLevel is then 0, and the check below throws.
                    if (rDescr.Read())
                    {
                        this.ReadTime = rDescr.GetDateTime(0);
                        this.CompatibilityLevel = rDescr.GetByte(1);

                        this.ServerCaseSensitive = rDescr.GetBoolean(2);
                    }
                }

                // Example: a level of 60 throws here. Because this is inside the outer try, it is
                // logged as a fatal reading error and rethrown, and the finally block still
                // restores the cost limit.
                if (this.CompatibilityLevel < 65)
                    throw new Exception(string.Format("Database compatibility level is {0}.\r\nCannot compare databases with compatibility level less than 65", CompatibilityLevel));

                Settings.LogInfo(string.Format(ResStrHelper.GetResString("Log_Server_Version"), this.ServerVersion.Value));
                Settings.LogInfo(">>>DB parameters: Compatibility level is " + this.CompatibilityLevel);
                Settings.LogInfo(">>>DB parameters: Case Sensitive is " + this.ServerCaseSensitive);

                // Owner function used in the index, foreign key and trigger filters. Level 90 and
                // above name owners by schema, lower levels by user; the leading space separates
                // it from the text before it.
                string strSchemaForUsersAndSchemas = (this.CompatibilityLevel >= 90 ? " SCHEMA_NAME" :
                    " USER_NAME");


                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Users"));
                plProgress.CurrentStep = 2;

                Settings.LogInfo(Settings.Log__ReadingUsers);

                // Both user queries return the user name first, and only that column is read. The
                // rows kept are SQL users, plus logins with database access that are not aliased.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery =
                    @"SELECT u.name,
CONVERT(bit, u.isntuser) AS [isntuser], 
CONVERT(bit, u.issqluser) AS [issqluser],
CONVERT(bit, u.hasdbaccess) AS [hasdbaccess]

FROM sysusers u 
WHERE (u.islogin = 1 and u.isaliased = 0 and u.hasdbaccess = 1) OR issqluser = 1
ORDER BY u.name";
                }
                else
                {
                    strQuery =
    @"
SELECT u.name,
l.loginname, 
CONVERT(bit, u.isntuser) AS [isntuser], 
CONVERT(bit, u.issqluser) AS [issqluser],
CONVERT(bit, u.hasdbaccess) AS [hasdbaccess]

FROM sysusers u 
LEFT OUTER JOIN master.dbo.syslogins l ON l.sid = u.sid 
WHERE (u.islogin = 1 and u.isaliased = 0 and u.hasdbaccess = 1) OR issqluser = 1
ORDER BY u.name";
                }

                // Get ServerUserList
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        MSSQLServerUser serverUser = new MSSQLServerUser();

                        InitEntity(serverUser, rDescr.GetString(0));

                        serverUser.Parent = this;

                        // Users are stored by name, so later steps can look up an owner from the
                        // owner text their query returns.
                        m_itreecollServerUsers.Add(serverUser);
                    }
                }

                // Schemas are read only at level 90 and above. Every later lookup into
                // m_itreecollSchemas is guarded by the same level test.
                if (this.CompatibilityLevel >= 90) // Added in SQL Server 2005.
                {
                    plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Schemas"));
                    plProgress.CurrentStep = 15;

                    Settings.LogInfo(Settings.Log__ReadingSchemas);

                    strQuery =
    @"
SELECT s.name,
USER_NAME(s.principal_id) AS [principal] 
FROM sys.schemas s";

                    // Get ServerUserList
                    using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                    using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                    {
                        while (rDescr.Read())
                        {
                            if (plProgress.IsCancellationRequested)
                                return;

                            MSSQLSchema schema = new MSSQLSchema();

                            InitEntity(schema, rDescr.GetString(0));

                            schema.Parent = this;

                            m_itreecollSchemas.Add(schema);
                        }
                    }
                }

                // After each step a fixed share is added to CurrentIndex; the caption and
                // CurrentStep then describe the step about to run.
                plProgress.CurrentIndex += 2;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Tables"));
                plProgress.CurrentStep = 10;

                Settings.LogInfo(Settings.Log__ReadingTables);


                // On major 9 and above, tables come from sys.tables with schema names; older
                // servers use sysobjects with user names. When system objects are hidden, only
                // user tables not shipped with the server are kept.
                if (this.ServerVersion.Major >= 9)
                {
                    // WHERE 1=1 lets the optional system-object condition be appended with a plain
                    // AND.
                    strQuery =
        @"SELECT DISTINCT t.name,
   SCHEMA_NAME(t.schema_id) AS [owner]
FROM sys.tables t WHERE 1=1";

                    if (Settings.ShowSystemObjects == false)
                        strQuery += " AND t.type = 'U' AND t.is_ms_shipped = 0";

                    strQuery = CombineQuery(strQuery, new string[] { "SCHEMA_NAME(t.schema_id)", "t.name" }, false);
                }
                else
                {
                    strQuery =
        @"SELECT DISTINCT o.name,
USER_NAME(o.uid) AS [owner]
FROM sysobjects o
WHERE OBJECTPROPERTY(o.id, N'IsTable')=1
AND OBJECTPROPERTY(o.id, N'TableIsFake')=0";

                    if (Settings.ShowSystemObjects == false)
                        strQuery += " AND OBJECTPROPERTY(o.id, N'IsMSShipped')=0";

                    strQuery = CombineQuery(strQuery, new string[] { "USER_NAME(o.uid)", "o.name" }, false);
                }

                // Get Tables list
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                {
                    base.CurrentCommand.Cancel();
                    using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                    {
                        while (rDescr.Read())
                        {
                            if (plProgress.IsCancellationRequested)
                                return;

                            // Each table row has its own try, so a bad row is logged as an
                            // extraction warning and the loop moves on to the next.
                            try
                            {
                                MSSQLTable table;
                                // Azure connections get an AzureTable, which is stored and used
                                // everywhere below as an MSSQLTable.
                                if (IsAzure)
                                    table = new AzureTable();
                                else
                                    table = new MSSQLTable();

                                InitEntity(table, rDescr.GetString(0));

                                string parentTableOwner = rDescr.GetString(1);

                                string schemaTableName = null;

                                Database parentDB = null;
                                // The owner text is looked up in schemas at level 90 and above and
                                // in users below that, so the table is placed under the object
                                // that owns it.
                                if (CompatibilityLevel >= 90)
                                    parentDB = (MSSQLSchema)m_itreecollSchemas[parentTableOwner];
                                else
                                    parentDB = (MSSQLServerUser)m_itreecollServerUsers[parentTableOwner];

                                // The collection key is the owner name, a dot and the table name,
                                // for example dbo.Orders. The column, index, foreign key and
                                // trigger steps rebuild the same form of key to find their table.
                                schemaTableName = parentDB.Name + "." + table.Name;

                                // The table goes into its owner's Tables and also into this
                                // database's flat table collection.
                                parentDB.Tables.Add(table);
                                table.Parent = parentDB;

                                m_itreecollTables.Add(schemaTableName ?? table.Name, table);

                            }
                            catch (Exception ex)
                            {
                                Settings.LogWarning(Settings.Log__ExtractionError);
                                Settings.LogException(ex);
                            }
                        }
                    }
                }

                plProgress.CurrentIndex += 14;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Views"));
                plProgress.CurrentStep = 8;

                Settings.LogInfo(Settings.Log__ReadingViews);

                // On major 9 and above, views come from sys.all_objects, and the owner comes
                // through a left join to dbo.sysobjects, so owner is NULL for rows that join
                // nothing. Hiding system objects keeps only positive object ids.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery =
        @"
SELECT 
o.name,
SCHEMA_NAME(o2.uid) AS [owner]
from sys.all_objects o 
LEFT OUTER JOIN dbo.sysobjects o2 ON o2.id = o.object_id
where o.type='V'";

                    if (Settings.ShowSystemObjects == false)
                        strQuery += " AND o.object_id > 0";

                    strQuery = CombineQuery(strQuery, new string[] { "SCHEMA_NAME(o2.uid)", "o.name" }, false);
                }
                else
                {
                    strQuery =
        @"
SELECT
o.name,
USER_NAME(o.uid) AS [owner]
FROM sysobjects o
INNER JOIN sysusers u ON u.uid=o.uid
WHERE
OBJECTPROPERTY(o.id, N'IsView')=1";

                    if (Settings.ShowSystemObjects == false)
                        strQuery += " AND OBJECTPROPERTY(o.id, N'IsMSShipped')=0";

                    strQuery = CombineQuery(strQuery, new string[] { "USER_NAME(o.uid)", "o.name" }, false);
                }

                // Get Views list
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        try
                        {
                            MSSQLView view = new MSSQLView();
                            InitEntity(view, rDescr.GetString(0));

                            string parentViewName = null;
                            string parentViewOwner = string.Empty;
                            // A NULL owner becomes an empty string, so the test below can send
                            // that view to the sys schema.
                            if (rDescr["owner"] != DBNull.Value)
                                parentViewOwner = (string)rDescr["owner"];

                            Database parentDB = null;

                            if (CompatibilityLevel >= 90)
                            {
                                // At level 90 and above, views without an owner are filed under
                                // sys. The column step matches this by prefixing "sys." to parents
                                // with a NULL owner on major 9 and above.
                                if (string.IsNullOrEmpty(parentViewOwner))
                                {
                                    // dirty hack
                                    parentDB = (MSSQLSchema)m_itreecollSchemas["sys"];
                                }
                                else
                                {
                                    parentDB = (MSSQLSchema)m_itreecollSchemas[parentViewOwner];
                                }
                            }
                            else
                                parentDB = (MSSQLServerUser)m_itreecollServerUsers[parentViewOwner];

                            // The key has the form owner.view, as for tables, and is used by the
                            // column, index and trigger steps.
                            parentViewName = parentDB.Name + "." + view.Name;

                            parentDB.Views.Add(view);
                            view.Parent = parentDB;

                            m_itreecollViews.Add(parentViewName, view);

                        }
                        catch (Exception ex)
                        {
                            Settings.LogWarning(Settings.Log__ExtractionError);
                            Settings.LogException(ex);
                        }
                    }
                }

                plProgress.CurrentIndex += 7;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Columns"));
                plProgress.CurrentStep = 29;

                Settings.LogInfo(Settings.Log__ReadingColumns);

                // One row for each column of every table and view the filter keeps, with
                // everything MSSQLColumn needs. On major 9 and above, max_length is halved for
                // system type ids 231 and 239 unless it is -1, so 100 becomes 50 and -1 stays -1.
                // The older query takes prec instead of length for the xtype values it lists.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery = @"
SELECT 
c.object_id,
c.name, 
c.column_id as [colid],
o1.name as [parent],  
o1.type, 
c.precision, 
c.scale, 
c.is_nullable as [nullable], 
st.user_type_id as [xusertype], 
st.name as [xusertypename],
c.system_type_id as [xtype], 
c.is_identity as [identity],
SCHEMA_NAME(o2.uid) AS [parentowner],
constr.definition AS [defaulttext],
CONVERT(bit, ISNULL(COLUMNPROPERTY(c.object_id, c.name, N'IsComputed'), 0)) AS [iscomputed],
CONVERT(bit, OBJECTPROPERTY(o1.object_id, N'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(o1.object_id, N'IsView')) AS [isview],
CAST(
  case when (c.system_type_id in (231, 239)) and (c.max_length <> -1)
       then c.max_length / 2
       else c.max_length
  end AS int
) AS [length]

FROM sys.all_columns c
INNER JOIN sys.all_objects o1 ON o1.object_id = c.object_id
LEFT OUTER JOIN sys.types st ON st.user_type_id = c.user_type_id
LEFT OUTER JOIN dbo.sysobjects o2 ON o2.id = c.object_id
LEFT OUTER JOIN sys.default_constraints constr 
  ON constr.parent_object_id = c.object_id AND constr.parent_column_id = c.column_id

WHERE 
((o1.type='U' OR o1.type='V')AND
((OBJECTPROPERTY(o1.object_id, N'IsTable') = 1
AND OBJECTPROPERTY(o1.object_id, N'TableIsFake') = 0)
OR OBJECTPROPERTY(o1.object_id, N'IsView') = 1
OR OBJECTPROPERTY(o1.object_id, N'IsProcedure') = 1
OR OBJECTPROPERTY(o1.object_id, N'IsReplProc') = 1
OR OBJECTPROPERTY(o1.object_id, N'IsScalarFunction') = 1
OR OBJECTPROPERTY(o1.object_id, N'IsInlineFunction') = 1
OR OBJECTPROPERTY(o1.object_id, N'IsTableFunction') = 1)";

                    // The filter and the system-object condition go inside the parenthesis left
                    // open after WHERE; the append just below closes it.
                    strQuery = CombineQuery(strQuery, new string[] { "SCHEMA_NAME(o2.uid)", "o1.name" }, false);

                    if (Settings.ShowSystemObjects == false)
                        strQuery += " AND o1.is_ms_shipped = 0";

                    strQuery += ")";
                }
                else
                {
                    // The older query puts the system-object condition into the table branch with
                    // string.Format. It closes the open parenthesis after CombineQuery and orders
                    // rows by object and column order.
                    strQuery = string.Format(
@"
SELECT o1.name AS [parent],
USER_NAME(o1.uid) AS [parentowner],
CASE WHEN c.name = '' THEN ' ' ELSE c.name END AS [name],
c.colid,
c.xusertype,
st.name as [xusertypename],
c.xtype,
CAST(
  case when (c.xtype in (175, 167, 173, 165, 239, 231))
       then c.prec
       else c.length
  end AS int
) AS [length],
ISNULL(COLUMNPROPERTY(c.id, c.name, N'Precision'), 0) AS [precision],
ISNULL(COLUMNPROPERTY(c.id, c.name, N'Scale'), 0) AS [scale],
CONVERT(bit, ISNULL(COLUMNPROPERTY(c.id, c.name, N'AllowsNull'), 0)) AS [nullable],
CONVERT(bit, ISNULL(COLUMNPROPERTY(c.id, c.name, N'IsIdentity'), 0)) AS [identity],
com1.text AS [defaulttext],
CONVERT(bit, ISNULL(COLUMNPROPERTY(c.id, c.name, N'IsComputed'), 0)) AS [iscomputed],
CONVERT(bit, OBJECTPROPERTY(o1.id, N'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(o1.id, N'IsView')) AS [isview]

FROM dbo.syscolumns c
INNER JOIN dbo.sysobjects o1 ON o1.id = c.id
LEFT OUTER JOIN dbo.systypes st ON c.xusertype = st.xusertype
LEFT OUTER JOIN dbo.sysobjects o2 ON o2.id = c.cdefault
LEFT OUTER JOIN dbo.sysobjects o3 ON o3.id = c.domain
LEFT OUTER JOIN dbo.syscomments com1 ON com1.id = c.cdefault

WHERE ((OBJECTPROPERTY(o1.id, N'IsTable') = 1
AND OBJECTPROPERTY(o1.id, N'TableIsFake') = 0
{0})
OR OBJECTPROPERTY(o1.id, N'IsView') = 1
OR OBJECTPROPERTY(o1.id, N'IsProcedure') = 1
OR OBJECTPROPERTY(o1.id, N'IsReplProc') = 1
OR OBJECTPROPERTY(o1.id, N'IsScalarFunction') = 1
OR OBJECTPROPERTY(o1.id, N'IsInlineFunction') = 1
OR OBJECTPROPERTY(o1.id, N'IsTableFunction') = 1",
                        (Settings.ShowSystemObjects ? "" : " AND OBJECTPROPERTY(o1.id, N'IsMSShipped')=0")
                    );

                    strQuery = CombineQuery(strQuery, new string[] { "USER_NAME(o1.uid)", "o1.name" }, false);
                    strQuery += ")";

                    strQuery += "ORDER BY o1.id, c.colorder";
                }

                // Columns with a user-defined type, collected at level 90 and above so their
                // schema and assembly can be looked up after this reader is closed.
                List<MSSQLColumn> columnListWithUDT = new List<MSSQLColumn>();

                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        try
                        {
                            MSSQLColumn column = new MSSQLColumn();

                            InitEntity(column, (string)rDescr["name"]);
                            column.Name = (string)rDescr["name"];

                            // Convert.ToInt32 and Convert.ToByte accept whichever integer type
                            // each query returns for these columns.
                            column.ColID = Convert.ToInt32(rDescr["colid"]);
                            column.XUserType = Convert.ToInt32(rDescr["xusertype"]);
                            column.XUserTypeName = rDescr["xusertypename"].ToString();
                            column.XType = Convert.ToByte(rDescr["xtype"]);

                            column.Length = Convert.ToInt32(rDescr["length"]);
                            column.Scale = Convert.ToInt32(rDescr["scale"]);

                            // Starts as false; the index step sets it for columns that appear in a
                            // primary key.
                            column.IsInPrimaryKey = false;
                            column.IsNullable = (bool)rDescr["nullable"];
                            column.Identity = (bool)rDescr["identity"];

                            // The default text comes from sys.default_constraints on major 9 and
                            // above, and from syscomments on older servers. It is left unset when
                            // NULL.
                            if (rDescr["defaulttext"] != DBNull.Value)
                                column.DataDefault = (string)rDescr["defaulttext"];

                            column.IsComputed = (bool)rDescr["iscomputed"];

                            MSSQLObjectWithColumns columnParentObject;

                            string strTableParentName = null;

                            // Builds the owner.parent key. With no owner, major 9 and above use
                            // the "sys." prefix (where owner-less views were filed), and older
                            // servers use the bare parent name.
                            if (rDescr["parentowner"] == DBNull.Value)
                            {
                                if (this.ServerVersion.Major >= 9)
                                    strTableParentName = "sys.";

                                strTableParentName += (string)rDescr["parent"];
                            }
                            else
                            {
                                strTableParentName = ((string)rDescr["parentowner"]) + "." + (string)rDescr["parent"];
                            }
                            // Only tables and views receive the column. For any other row the
                            // column is built but not attached to a parent.
                            if ((bool)rDescr["istable"])
                                columnParentObject = (MSSQLObjectWithColumns)m_itreecollTables[strTableParentName];
                            else if ((bool)rDescr["isview"])
                                columnParentObject = (MSSQLObjectWithColumns)m_itreecollViews[strTableParentName];
                            else
                                columnParentObject = null;

                            if (columnParentObject != null)
                            {
                                column.Parent = columnParentObject;
                                // Columns are stored by name, and the index and foreign key steps
                                // use that name to find them.
                                columnParentObject.Columns.Add(column.Name, column);
                            }

                            // A type id that differs from the user type id marks an alias or
                            // user-defined type; for built-in types the two are equal.
                            if (column.XType != column.XUserType)
                            {
                                // At level 90 and above, the type's schema comes from getUserType
                                // after the loop. Below that level, the type schema is taken as
                                // the owner of the column's table or view.
                                if (CompatibilityLevel >= 90) // 2005 & 2008
                                {
                                    columnListWithUDT.Add(column);
                                }
                                else
                                {
                                    // 2005 has defferent names for custom types in different schemas
                                    column.XUserTypeSchema = column.Parent.Parent.Name;
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Settings.LogWarning(Settings.Log__ExtractionError);
                            Settings.LogException(ex);
                        }
                    }
                }

                // Runs after the column reader is disposed, because getUserType may run its own
                // query through base.CurrentCommand on the same connection. One try covers the
                // whole loop, so a single failure stops the remaining columns and is logged as a
                // warning.
                if (columnListWithUDT.Count > 0)
                {
                    try
                    {
                        foreach (MSSQLColumn column in columnListWithUDT)
                        {
                            UserDefineType UDT = getUserType(column.XUserType);

                            //без уточняющего запроса нельзя узнать
                            if (UDT != null)
                            {
                                // SchemaType may be null when the type row had no schema.
                                // AssemblyName is set only for types that have an assembly_class.
                                column.XUserTypeSchema = UDT.SchemaType;
                                if (!string.IsNullOrEmpty(UDT.AssemblyName))
                                    column.XUserTypeAssembly = UDT.AssemblyName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Settings.LogWarning(Settings.Log__ExtractionError);
                        Settings.LogException(ex);
                    }
                }


                plProgress.CurrentIndex += 52;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Indexes"));
                plProgress.CurrentStep = 28;

                Settings.LogInfo(Settings.Log__ReadingIndexes);

                // Returns one row per index key or included column. The placeholders add, in
                // order: the Filter column on major 10 and above; then, outside Azure, the
                // Filegroup column and the join to sys.data_spaces it needs. A fill factor of 0 is
                // reported as 100, and statistics and hypothetical indexes are left out.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery =

string.Format(@"
SELECT o.name AS parent,
SCHEMA_NAME(o.uid) AS parentowner,
i.name,
c.name AS [column],
CONVERT(bit,INDEXPROPERTY(i.object_id, i.name, 'IsUnique')) AS [unique],
CONVERT(bit, INDEXPROPERTY(i.object_id, i.name, N'IsClustered')) AS [clustered],
CONVERT(bit, OBJECTPROPERTY(i.object_id, N'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(i.object_id, N'IsView')) AS [isview],
CAST(INDEXPROPERTY(i.object_id, i.name, N'IsPadIndex') AS bit) AS [PadIndex],
	CASE when(i.fill_factor = 0) then 100 else i.fill_factor end AS [FillFactor],
	i.ignore_dup_key AS [IgnoreDuplKeys],
	s.no_recompute AS [StatsNorecompute],
  CONVERT(bit, 1 - i.allow_page_locks) AS [DisallowPageLocks],
	CONVERT(bit, 1 - i.allow_row_locks) AS [DisallowRowLocks],
 {0} 
{1}
ik.is_descending_key as [desc],
ik.is_included_column as [IsIncluded],
i.is_unique_constraint as [isUniqueKey],
i.is_primary_key as [isPrimaryKey]
FROM sys.indexes i
INNER JOIN sys.index_columns ik ON ik.object_id = i.object_id AND ik.index_id = i.index_id
INNER JOIN syscolumns c ON c.colid = ik.column_id AND c.id = i.object_id
INNER JOIN sysobjects o ON o.id = i.object_id
INNER JOIN sys.stats s ON s.stats_id = i.index_id AND s.object_id = i.object_id
{2}

WHERE ((OBJECTPROPERTY(o.id, N'IsTable')=1	
AND OBJECTPROPERTY(o.id, N'TableIsFake')=0)	
OR OBJECTPROPERTY(o.id, N'IsView')=1)		
AND INDEXPROPERTY(i.object_id, i.name, N'IsStatistics') = 0
AND INDEXPROPERTY(i.object_id, i.name, N'IsHypothetical') = 0
",
                        this.ServerVersion.Major >= 10 ? "COALESCE (i.filter_definition, '') as [Filter]," : string.Empty,
                        IsAzure ? string.Empty : @" 	CASE WHEN N'FG' COLLATE database_default = dsi.type COLLATE database_default
	THEN dsi.name ELSE N'' END COLLATE database_default AS [Filegroup],",
                        IsAzure ? string.Empty : "INNER JOIN sys.data_spaces AS dsi ON dsi.data_space_id = i.data_space_id");
                }
                else
                {
                    // Older servers read sysindexes joined to sysindexkeys. Status bit masks feed
                    // IgnoreDuplKeys, StatsNorecompute, isUniqueKey and isPrimaryKey, and this
                    // query has no included-column or filter column.
                    strQuery =
@"
SELECT o.name AS parent,
USER_NAME(o.uid) AS parentowner,
i.name,
c.name AS [column],
CONVERT(bit,INDEXPROPERTY(i.id, i.name, 'IsUnique')) AS [unique],
CONVERT(bit, INDEXPROPERTY(i.id, i.name, N'IsClustered')) AS [clustered],
CONVERT(bit, OBJECTPROPERTY(i.id, N'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(i.id, N'IsView')) AS [isview],
 CONVERT(bit, INDEXPROPERTY(i.id, i.name, N'IsPadIndex')) AS [PadIndex], 
CASE when(INDEXPROPERTY(o.id, i.name, 'IndexFillFactor') = 0) then 100 else INDEXPROPERTY(o.id, i.name, 'IndexFillFactor') end AS [FillFactor],
CONVERT(bit, CASE WHEN (i.status & 0x01)=0 THEN 0 ELSE 1 END) AS [IgnoreDuplKeys],
CONVERT(bit, CASE WHEN (i.status & 0x1000000)=0 THEN 0 ELSE 1 END) AS [StatsNorecompute],
CAST(INDEXKEY_PROPERTY(ik.id, ik.indid, ik.keyno, N'IsDescending') AS bit) AS [desc],
fg.groupname AS [Filegroup],
CONVERT(bit, i.status & 4096) AS [isUniqueKey],
CONVERT(bit, i.status & 2048) AS [isPrimaryKey],
CAST(INDEXPROPERTY(i.id, i.name, N'IsPageLockDisallowed') AS bit) AS [DisallowPageLocks],
CAST(INDEXPROPERTY(i.id, i.name, N'IsRowLockDisallowed') AS bit) AS [DisallowRowLocks],
CAST(INDEXPROPERTY(i.id, i.name, N'IsDisabled') AS bit) AS [Disabled]  
FROM sysindexes i
INNER JOIN sysindexkeys ik ON ik.id = i.id AND ik.indid = i.indid
INNER JOIN syscolumns c ON c.colid = ik.colid AND c.id = i.id
INNER JOIN sysobjects o ON o.id = i.id
LEFT OUTER JOIN sysfilegroups fg ON fg.groupid = i.groupid

WHERE ((OBJECTPROPERTY(o.id, N'IsTable')=1	
AND OBJECTPROPERTY(o.id, N'TableIsFake')=0)	
OR OBJECTPROPERTY(o.id, N'IsView')=1)		

AND INDEXPROPERTY(i.id, i.name, N'IsStatistics') = 0
AND INDEXPROPERTY(i.id, i.name, N'IsHypothetical') = 0
";
                }

                // The filter is added before ORDER BY so it stays in the WHERE clause. Its owner
                // function follows the compatibility level, not the server version.
                strQuery = CombineQuery(strQuery, new object[] { strSchemaForUsersAndSchemas + "(o.uid)", "o.name" }, false);

                // Ordering by object, index id and key position puts all rows of one index
                // together in key order, so columns are added to the index in that order.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery += " ORDER BY o.id, i.index_id, ik.key_ordinal";
                }
                else
                {
                    strQuery += " ORDER BY o.id, i.indid, ik.keyno";
                }


                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        try
                        {
                            MSSQLIndex index = new MSSQLIndex();

                            InitEntity(index, (string)rDescr["Name"]);

                            index.IsUnique = (bool)rDescr["Unique"];
                            index.IsClustered = (bool)rDescr["Clustered"];
                            index.IsPrimaryKey = (bool)rDescr["isPrimaryKey"];
                            // Type is Primary only for primary key indexes; unique constraints
                            // stay Index, with IsUniqueKey set.
                            index.Type = index.IsPrimaryKey ? MSSQLIndexType.Primary : MSSQLIndexType.Index;
                            index.IsUniqueKey = (bool)rDescr["isUniqueKey"];

                            // The owner lookup follows the compatibility level, matching where
                            // tables and views were filed.
                            DictionaryList schemaOrUserCollection = this.CompatibilityLevel >= 90 ?
                                m_itreecollSchemas : m_itreecollServerUsers;

                            Database owner = (Database)schemaOrUserCollection[(string)rDescr["parentowner"]];

                            // With no known owner the key is empty, and the row only sets
                            // properties on an index that is not attached anywhere.
                            string ownerName = owner != null ? owner.Name + '.' + (string)rDescr["parent"] : string.Empty;
                            if (ownerName != string.Empty)
                            {
                                bool rIsTable = (bool)rDescr["istable"];
                                bool rIsView = (bool)rDescr["isview"];

                                MSSQLObjectWithColumns indexParentObject =
                                    rIsTable ? (MSSQLObjectWithColumns)m_itreecollTables[ownerName] :
                                    rIsView ? (MSSQLObjectWithColumns)m_itreecollViews[ownerName] :
                                    null;

                                if (indexParentObject != null)
                                {
                                    index.Parent = indexParentObject;

                                    // Rows of one index arrive together, so a later row finds the
                                    // index built by the first and continues with that object. The
                                    // values read into the new object above are dropped along with
                                    // it.
                                    if (indexParentObject.Indexes.ContainsKey(index.FullName))
                                    {
                                        index = (MSSQLIndex)indexParentObject.Indexes[index.FullName];
                                        //* If an index is not new, remove it and then re-add it after it is updated with the new column *//
                                        indexParentObject.Indexes.Remove(index.FullName);
                                    }

                                    // When column is NULL, the index is re-added without a new
                                    // column.
                                    if (rDescr["column"] != DBNull.Value)
                                    {
                                        string strColumn = rDescr["column"].ToString();

                                        MSSQLColumn iColumn = (MSSQLColumn)indexParentObject.Columns[strColumn];

                                        iColumn.HasIndex = true;

                                        // Desc, Unique and IsInPrimaryKey are set on the shared
                                        // column object. A column in several indexes therefore
                                        // keeps the Desc of the last row read for it.
                                        iColumn.Desc = Convert.ToBoolean(rDescr["desc"]);
                                        if (index.IsUnique) iColumn.Unique = true;
                                        if (index.IsPrimaryKey) iColumn.IsInPrimaryKey = true;

                                        // Only the major 9 query has IsIncluded, so the version
                                        // test stops older servers from reading it.
                                        if (this.ServerVersion.Major >= 9 && Convert.ToBoolean(rDescr["IsIncluded"]))
                                        {
                                            index.IncludedColumns.Add(strColumn, iColumn);
                                        }
                                        else
                                        {
                                            index.IndexedColumns.Add(strColumn, iColumn);
                                        }
                                    }

                                    indexParentObject.Indexes.Add(index);
                                }
                            }

                            // These run whether or not the index was attached. The attached index
                            // is this same object, so the values reach the parent's collection.
                            index.IndexPadding = Convert.ToBoolean(rDescr["PadIndex"]);
                            index.FillFactor = Convert.ToInt32(rDescr["FillFactor"]);
                            index.IgnoreDuplKeys = Convert.ToBoolean(rDescr["IgnoreDuplKeys"]);
                            index.DisallowPageLock = Convert.ToBoolean(rDescr["DisallowPageLocks"]);
                            index.DisallowRowLock = Convert.ToBoolean(rDescr["DisallowRowLocks"]);
                            index.StatsNoRecompute = Convert.ToBoolean(rDescr["StatsNorecompute"]);

                            // Filegroup is not selected for Azure, so the same condition guards
                            // the read.
                            if (!IsAzure && rDescr["Filegroup"] != DBNull.Value)
                                index.FileGroup = rDescr["Filegroup"].ToString();

                            // Filter is selected only on major 10 and above.
                            if (this.ServerVersion.Major >= 10)
                            {
                                index.Filer = (rDescr["Filter"] == null) ? string.Empty : rDescr["Filter"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            Settings.LogWarning(Settings.Log__ExtractionError);
                            Settings.LogException(ex);
                        }
                    }
                }

                plProgress.CurrentIndex += 15;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_ForeignKeys"));
                plProgress.CurrentStep = 33;

                Settings.LogInfo(Settings.Log__ReadingForeignKeys);

                // One row per column pair of each foreign key: the referencing table and column,
                // the referenced table and column, and whether the constraint is disabled.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery =
@"
SELECT o1.name AS [parent],
 SCHEMA_NAME(o1.uid) AS [parentowner],
o.name,
o2.name AS [reftablename],
 SCHEMA_NAME(o2.uid) AS [reftableowner],
c1.name AS [column],
c2.name AS [refcolumn],
CONVERT(bit, OBJECTPROPERTY(constraint_object_id, 'CnstIsDisabled')) AS [disabled]

FROM sys.foreign_key_columns  fk
INNER JOIN sysobjects o ON o.id = fk.constraint_object_id
INNER JOIN sysobjects o1 ON o1.id = fk.parent_object_id
INNER JOIN sysobjects o2 ON o2.id = fk.referenced_object_id
INNER JOIN syscolumns c1 ON c1.colid = fk.parent_column_id AND c1.id = fk.parent_object_id
INNER JOIN syscolumns c2 ON c2.colid = fk.referenced_column_id AND c2.id = fk.referenced_object_id 
";
                }
                else
                {
                    strQuery =
@"
SELECT o1.name AS [parent],
USER_NAME(o1.uid) AS [parentowner],
o.name,
o2.name AS [reftablename],
USER_NAME(o2.uid) AS [reftableowner],
c1.name AS [column],
c2.name AS [refcolumn],
CONVERT(bit, OBJECTPROPERTY(constid, 'CnstIsDisabled')) AS [disabled]

FROM sysforeignkeys fk
INNER JOIN sysobjects o ON o.id = fk.constid
INNER JOIN sysobjects o1 ON o1.id = fk.fkeyid
INNER JOIN sysobjects o2 ON o2.id = fk.rkeyid
INNER JOIN syscolumns c1 ON c1.colid = fk.fkey AND c1.id = fk.fkeyid
INNER JOIN syscolumns c2 ON c2.colid = fk.rkey AND c2.id = fk.rkeyid";
                }

                // Filters by the owner and name of the referencing table.
                strQuery = CombineQuery(strQuery, new string[] { strSchemaForUsersAndSchemas + "(o1.uid)", "o1.name" }, false);

                // Ordering by constraint id and column position keeps each key's rows together.
                // Columns and RefColumns are therefore filled in the same order and stay paired by
                // position.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery += "ORDER BY o.id, fk.constraint_column_id";
                }
                else
                {
                    strQuery += " ORDER BY o.id, fk.keyno";
                }

                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        try
                        {


                            // Stays empty when the owner text matches no schema or user.
                            string strTableParentName = string.Empty;

                            if (CompatibilityLevel >= 90)
                            {
                                MSSQLSchema schema = (MSSQLSchema)m_itreecollSchemas[(string)rDescr["parentowner"]];

                                if (schema != null)
                                {
                                    strTableParentName = schema.Name + "." + (string)rDescr["parent"];
                                }
                            }
                            else
                            {
                                MSSQLServerUser user = (MSSQLServerUser)m_itreecollServerUsers[(string)rDescr["parentowner"]];

                                if (user != null)
                                {
                                    strTableParentName = user.Name + "." + (string)rDescr["parent"];
                                }
                            }

                            // Only rows whose referencing table was loaded build a constraint.
                            MSSQLTable fkTable = (MSSQLTable)m_itreecollTables[strTableParentName];

                            if (fkTable != null)
                            {
                                MSSQLConstraint constraint = new MSSQLConstraint();
                                InitEntity(constraint, (string)rDescr["name"]);

                                // The lookup is by constraint name within the referencing table,
                                // so keys are separate per table.
                                if (fkTable.KeysForeign.ContainsKey(constraint.Name))
                                {
                                    //* A key of several columns has a row for each column: remove the key read so far and re-add it with this column *//
                                    constraint = (MSSQLConstraint)fkTable.KeysForeign[constraint.Name];
                                    fkTable.KeysForeign.Remove(constraint.Name);
                                }

                                if (rDescr["column"] != DBNull.Value)
                                {
                                    ((MSSQLColumn)fkTable.Columns[rDescr["column"].ToString()]).IsInForeignKey = true;
                                    constraint.Columns.Add(fkTable.Columns[rDescr["column"].ToString()]);
                                }

                                constraint.SetType(SQLObject.FKConstraint);

                                constraint.Parent = fkTable;
                                fkTable.KeysForeign.Add(constraint.Name, constraint);
                                // IsEnabled is the inverse of the disabled column. It is set again
                                // from each row of the key, and all those rows carry the same
                                // value for one constraint.
                                constraint.IsEnabled = !(bool)rDescr["disabled"];

                                if (rDescr["reftablename"] != DBNull.Value)
                                {
                                    // Stays empty when the referenced owner is unknown, and
                                    // RefTable.Schema is then empty too.
                                    string strToSchema = string.Empty;

                                    if (this.CompatibilityLevel >= 90)
                                    {
                                        MSSQLSchema schema = (MSSQLSchema)m_itreecollSchemas[(string)rDescr["reftableowner"]];

                                        if (schema != null)
                                        {
                                            strToSchema = schema.Name;
                                        }
                                    }
                                    else
                                    {
                                        MSSQLServerUser user = (MSSQLServerUser)m_itreecollServerUsers[(string)rDescr["reftableowner"]];

                                        if (user != null)
                                        {
                                            strToSchema = user.Name;
                                        }
                                    }

                                    constraint.RefTable.Name = (string)rDescr["reftablename"];
                                    constraint.RefTable.Schema = strToSchema;

                                    // Each row adds one referenced column, in the same order as
                                    // the referencing columns were added.
                                    constraint.RefColumns.Add((string)rDescr["refcolumn"]);

                                    // The referenced table is found by the same schema.name key
                                    // used when tables were stored.
                                    MSSQLTable refTable = (MSSQLTable)m_itreecollTables[strToSchema + '.' + constraint.RefTable.Name];
                                    if (refTable != null)
                                    {
                                        // Removing by FullName before adding keeps a single entry
                                        // per constraint in FKeysFrom, while rows for further
                                        // columns keep re-adding it.
                                        refTable.FKeysFrom.Remove(constraint.FullName);
                                        refTable.FKeysFrom.Add(constraint);
                                    }

                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Settings.LogWarning(Settings.Log__ExtractionError);
                            Settings.LogException(ex);
                        }
                    }
                }

                plProgress.CurrentIndex += 5;
                plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Triggers"));
                plProgress.CurrentStep = 11;

                Settings.LogInfo(Settings.Log__ReadingTriggers);

                // Reads triggers of tables and views. DISTINCT removes repeats caused by the join
                // to the module text, since syscomments can hold several rows for one object.
                if (this.ServerVersion.Major >= 9)
                {
                    strQuery =
@"
SELECT DISTINCT o.id,
o2.name AS [parent],
 SCHEMA_NAME(o2.uid) AS [parentowner],
o.name,
 SCHEMA_NAME(o.uid) AS [owner],
CONVERT(bit, ISNULL(OBJECTPROPERTY(o.id, 'ExecIsTriggerDisabled'), 0)) AS [isdisabled],
CONVERT(bit, OBJECTPROPERTY(o2.id, 'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(o2.id, 'IsView')) AS [isview]

FROM sysobjects o
INNER JOIN sysobjects o2  ON o2.id=o.parent_obj
INNER JOIN sys.sql_modules com ON com.object_id = o.id
WHERE OBJECTPROPERTY(o.id, 'IsTrigger') = 1";
                }
                else
                {
                    strQuery =
@"
SELECT DISTINCT o.id,
o2.name AS [parent],
USER_NAME(o2.uid) AS [parentowner],
o.name,
USER_NAME(o.uid) AS [owner],
CONVERT(bit, ISNULL(OBJECTPROPERTY(o.id, 'ExecIsTriggerDisabled'), 0)) AS [isdisabled],
CONVERT(bit, OBJECTPROPERTY(o2.id, 'IsTable')) AS [istable],
CONVERT(bit, OBJECTPROPERTY(o2.id, 'IsView')) AS [isview]

FROM sysobjects o
INNER JOIN sysobjects o2  ON o2.id=o.parent_obj
INNER JOIN syscomments com ON com.id = o.id
WHERE OBJECTPROPERTY(o.id, 'IsTrigger') = 1";
                }

                // Filters by the owner and name of the trigger's parent object, not of the trigger
                // itself.
                strQuery = CombineQuery(strQuery, new string[] { strSchemaForUsersAndSchemas + "(o2.uid)", "o2.name" }, false);


                // Get triggers
                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        if (plProgress.IsCancellationRequested)
                            return;

                        try
                        {
                            MSSQLTrigger trigger = new MSSQLTrigger();

                            InitEntity(trigger, (string)rDescr["name"]);

                            string strTableParentName = string.Empty;

                            // The parent key is built as for tables, and stays empty when the
                            // owner is unknown.
                            if (CompatibilityLevel >= 90)
                            {
                                MSSQLSchema schema = (MSSQLSchema)m_itreecollSchemas[(string)rDescr["parentowner"]];

                                if (schema != null)
                                {
                                    strTableParentName = schema.Name + "." + (string)rDescr["parent"];
                                }
                            }
                            else
                            {
                                MSSQLServerUser user = (MSSQLServerUser)m_itreecollServerUsers[(string)rDescr["parentowner"]];

                                if (user != null)
                                {
                                    strTableParentName = user.Name + "." + (string)rDescr["parent"];
                                }
                            }

                            bool isTable = (bool)rDescr["istable"];
                            bool isView = (bool)rDescr["isview"];

                            // Enabled is the inverse of isdisabled; the query turns a NULL
                            // property into 0, so such a trigger counts as enabled.
                            trigger.Enabled = !((bool)rDescr["isdisabled"]);


                            // Get the table for this trigger
                            if (isTable)
                            {
                                // Triggers are stored by name within their table or view.
                                MSSQLTable t = (MSSQLTable)m_itreecollTables[strTableParentName];
                                if (t != null)
                                {
                                    trigger.Parent = t;
                                    t.Triggers.Add(trigger.Name, trigger);
                                }
                            }
                            else if (isView)
                            {
                                MSSQLView v = (MSSQLView)m_itreecollViews[strTableParentName];
                                if (v != null)
                                {
                                    trigger.Parent = v;
                                    v.Triggers.Add(trigger.Name, trigger);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Settings.LogWarning(Settings.Log__ExtractionError);
                            Settings.LogException(ex);
                        }
                    }
                }

                plProgress.CurrentIndex += 2;

                #region Reading database DDL triggers
                // Database-level DDL triggers are read only at level 90 and above. The query keeps
                // enabled triggers that fire on ALTER_TABLE or DROP_INDEX. Since only enabled ones
                // are kept, ScriptDisableDDLTriggers and ScriptEnableDDLTriggers act on the
                // triggers that were on when the schema was read.
                if (this.CompatibilityLevel >= 90)
                {
                    plProgress.SetCaption(Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("Loader_msg_Reading_Triggers"));
                    plProgress.CurrentStep = 11;
                    Settings.LogInfo(Settings.Log__ReadingTriggers + "ddl");
                    strQuery =
                    @"
  SELECT t.object_id AS [id], t.name, te.type_desc AS [event],
  CONVERT(bit, CASE WHEN m.definition IS NULL THEN 1 ELSE 0 END) AS [encrypted],
  CASE WHEN m.definition IS NULL THEN '' ELSE m.definition END AS [text], 
  m.execute_as_principal_id, USER_NAME(m.execute_as_principal_id) AS [executename],
  m.uses_quoted_identifier AS [QUOTED_IDENTIFIER],
  m.uses_ansi_nulls AS [ANSI_NULLS],
  t.is_disabled AS [isdisabled]
  FROM sys.triggers t
  INNER JOIN sys.sql_modules m ON m.object_id = t.object_id
  INNER JOIN sys.trigger_events te ON t.object_id = te.object_id
  WHERE t.parent_class = 0 AND t.type = N'TR' 
  AND t.is_disabled = 0 AND (te.type_desc='ALTER_TABLE' OR te.type_desc='DROP_INDEX')";

                    // Get DDL triggers
                    using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                    using (IDataReader rDescr = base.CurrentCommand.ExecuteReader())
                    {
                        // This loop has no per-row try, so a failure here goes to the outer catch
                        // and ends the load as a fatal error.
                        while (rDescr.Read())
                        {
                            if (plProgress.IsCancellationRequested)
                                return;
                            MSSQLTrigger trigger = new MSSQLTrigger();

                            InitEntity(trigger, (string)rDescr["name"]);
                            trigger.Parent = this;
                            // Description holds the DDLTriggerDatabase marker, which the two
                            // scripting methods test to pick these triggers out.
                            trigger.Description = SQLObject.DDLTriggerDatabase.ToString();

                            // a trigger has a row for each of its events
                            if (!this.m_itreecollTriggers.ContainsKey(trigger.FullName))
                                this.m_itreecollTriggers.Add(trigger);

                        }
                    }
                }
                #endregion
                // Over a full run the CurrentIndex shares add up to 100: 2 + 14 + 7 + 52 + 15 + 5
                // + 2 + 3.
                plProgress.CurrentIndex += 3;

                Settings.LogInfo(Settings.Log__ExtractingCompleted);
            }
            catch (Exception ex)
            {
                // For any error outside the per-row handlers, the step is reset, the failure is
                // logged and the exception is rethrown to the caller.
                plProgress.CurrentStep = 1;
                Settings.LogError(Settings.Log__FatalReadingError);
                Settings.LogException(ex);

                throw;
            }
            finally
            {
                // Runs on success, on failure and on every cancellation return inside the try, so
                // the cost limit is written back in each case.
                restoreCostLimit(m_serverThreshold);
            }
            // Reached only after a full run; a cancellation return or a rethrow leaves the method
            // before this line.
            Settings.LogInfo(Settings.Log__ReadingCompleted);
        }

        /// <summary>
        /// Read from the server's connection, which must be an MSSQLConnection for the cast to
        /// succeed.
        /// </summary>
        private bool IsAzure
        {
            get
            {
                return ((MSSQLConnection)Server.Connection).IsAzure;
            }
        }

        /// <summary>
        /// Writes a saved limit back; for example, 300 gives EXEC sp_configure 'query governor cost
        /// limit', '300' RECONFIGURE WITH OVERRIDE. A value of zero or less, or an Azure
        /// connection, writes nothing.
        /// </summary>
        private void restoreCostLimit(int serverThreshold)
        {
            if ((serverThreshold > 0) && (!IsAzure))
            {
                string strQuery = @" EXEC sp_configure 'query governor cost limit', '" + serverThreshold.ToString() + "' RECONFIGURE WITH OVERRIDE ";
                Connection.ExecuteQuery(strQuery);
            }
        }

        /// <summary>
        /// Returns the cached user-defined type for an id, or null when the id is not among them.
        /// The first call loads every user-defined type from sys.types with its schema and assembly
        /// class. Later calls only look up the dictionary, so types added on the server afterwards
        /// are not seen.
        /// </summary>
        private UserDefineType getUserType(int xUserTypeId)
        {
            if (m_userDefinedTypes == null)
            {
                // The dictionary is created before the query runs. If the query fails, it stays
                // empty or partly filled, and later calls look up in it without querying again.
                m_userDefinedTypes = new Dictionary<int, UserDefineType>();

                string strQuery =
@"
SELECT 
t.user_type_id as [type_id],
t.name as [type_name],
s.name as [schema_type_name],
a.assembly_class
FROM
sys.types t
LEFT OUTER JOIN sys.schemas s ON t.schema_id = s.schema_id
LEFT OUTER JOIN sys.assembly_types a ON t.user_type_id = a.user_type_id
where CONVERT (bit,t.is_user_defined) = 1";

                using (base.CurrentCommand = Connection.CreateDbCommand(strQuery))
                using (DbDataReader rDescr = base.CurrentCommand.ExecuteReader())
                {
                    while (rDescr.Read())
                    {
                        UserDefineType type = new UserDefineType();

                        type.TypeId = (int)rDescr["type_id"];
                        type.TypeName = (string)rDescr["type_name"];

                        // The schema and assembly values come from left joins and may be NULL;
                        // such fields stay null.
                        if (rDescr["schema_type_name"] != DBNull.Value)
                            type.SchemaType = (string)rDescr["schema_type_name"];

                        if (rDescr["assembly_class"] != DBNull.Value)
                            type.AssemblyName = (string)rDescr["assembly_class"];

                        m_userDefinedTypes.Add(type.TypeId, type);

                    }
                }
            }

            UserDefineType retType;

            if (m_userDefinedTypes.TryGetValue(xUserTypeId, out retType))
                return retType;

            return null;
        }

        /// <summary>
        /// Produces one DISABLE TRIGGER ... ON DATABASE statement, ending in a newline, for each
        /// loaded database DDL trigger. The list is empty when none were loaded.
        /// </summary>
        public override List<string> ScriptDisableDDLTriggers()
        {
            List<string> list = new List<string>();

            foreach (MSSQLTrigger item in this.m_itreecollTriggers)
            {
                if (item.Description == SQLObject.DDLTriggerDatabase.ToString())
                {
                    list.Add("DISABLE TRIGGER " + item.NameQuoted + " ON DATABASE;" + Environment.NewLine);
                }
            }
            return list;
        }
        
        /// <summary>
        /// Produces ENABLE TRIGGER statements for the same triggers as ScriptDisableDDLTriggers, in
        /// the same order.
        /// </summary>
        public override List<string> ScriptEnableDDLTriggers()
        {
            List<string> list = new List<string>();

            foreach (MSSQLTrigger item in this.m_itreecollTriggers)
            {
                if (item.Description == SQLObject.DDLTriggerDatabase.ToString())
                {
                    list.Add("ENABLE TRIGGER " + item.NameQuoted + " ON DATABASE;" + Environment.NewLine);
                }
            }
            return list;
        }

        /// <summary>
        /// Set by FillSchema from the database row. Values below 65 stop the load, and 90 or more
        /// selects schemas as owners.
        /// </summary>
        public virtual Byte CompatibilityLevel
        {
            get { return m_nCompatibilityLevel; }
            set { m_nCompatibilityLevel = value; }
        }

        /// <summary>
        /// Set by FillSchema from the N'A' versus N'a' test and logged; nothing else in this class
        /// reads it.
        /// </summary>
        public bool ServerCaseSensitive
        { 
            get { return m_ServerCaseSensitive; }
            set { m_ServerCaseSensitive = value; }
        }
    }
}
