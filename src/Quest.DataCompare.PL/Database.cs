using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A database, or a schema or user that holds a part of it, and its schema tree.
    /// </summary>
    public class Database : DatabaseEntity
    {
        #region internal fields

        protected DictionaryList m_itreecollServerUsers;
        protected DictionaryList m_itreecollSchemas;
        protected DictionaryList m_itreecollTables;
        protected DictionaryList m_itreecollViews;
        protected DictionaryList m_itreecollTriggers;
        internal Server m_server;
        private ServerVersion m_serverVersion = new ServerVersion();
        private Settings m_settings = new Settings();
        private List<DatabaseObject> m_objectList;

        #endregion

        #region public properties

        public DictionaryList ServerUsers
        {
            get { return m_itreecollServerUsers; }
        }

        public DictionaryList Schemas
        {
            get { return m_itreecollSchemas; }
        }

        public DictionaryList Tables
        {
            get { return m_itreecollTables; }
        }

        public DictionaryList Views
        {
            get { return m_itreecollViews; }
        }

        public override Server Server
        {
            get { return m_server ?? base.Server; }
        }

        public override ServerVersion ServerVersion
        {
            get { return Parent == null ? m_serverVersion : base.ServerVersion; }
        }

        public Settings Settings
        {
            get { return m_settings; }
        }

        /// <summary>
        /// When the schema was read, by the server's clock.
        /// </summary>
        public DateTime ReadTime { get; set; }

        public override SQLObject ItemType
        {
            get { return SQLObject.Database; }
        }

        #endregion

        /// <summary>
        /// The command that the load runs now.
        /// </summary>
        protected DbCommand CurrentCommand { get; set; }

        #region schema load

        /// <summary>
        /// Loads the schema tree of the database.
        /// </summary>
        /// <param name="progress">The progress of the load; the load stops when it asks for cancellation.</param>
        /// <param name="objectList">The tables and views to load, or null for all of them.</param>
        public void LoadSchema(ICommandProgress progress, List<DatabaseObject> objectList)
        {
            m_objectList = objectList;
            FillSchema(progress, objectList);
        }

        /// <summary>
        /// Cancels the load that runs now.
        /// </summary>
        public void CancelLoad()
        {
            CancelCurrentDbCommand();
        }

        protected virtual void FillSchema(ICommandProgress plProgress, List<DatabaseObject> objectList)
        {
            throw new NotSupportedException();
        }

        protected virtual void CancelCurrentDbCommand()
        {
            if (CurrentCommand != null)
            {
                CurrentCommand.Cancel();
            }
        }

        /// <summary>
        /// Names the entity and creates its collections.
        /// </summary>
        protected void InitEntity(DatabaseEntity entity, string name)
        {
            entity.Name = name;
            entity.OnCreated();
        }

        /// <summary>
        /// Appends the filter of the load's object list to the query.
        /// </summary>
        /// <param name="columns">The expressions that the filter clause of each object compares.</param>
        /// <param name="needWhere">Whether the filter starts the WHERE clause, rather than being joined to it.</param>
        protected string CombineQuery(string query, object[] columns, bool needWhere)
        {
            if (m_objectList == null || m_objectList.Count == 0)
            {
                return query;
            }
            StringBuilder builder = new StringBuilder(query);
            builder.Append(needWhere ? " WHERE (" : " AND (");
            for (int i = 0; i < m_objectList.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(" OR");
                }
                builder.Append(string.Format(GetFilterClauseObjectName(m_objectList[i]), columns));
            }
            builder.Append(")");
            return builder.ToString();
        }

        protected virtual string GetFilterClauseObjectName(DatabaseObject databaseObject)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region script

        public virtual List<string> ScriptDisableDDLTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableDDLTriggers()
        {
            return new List<string>();
        }

        #endregion

        /// <summary>
        /// Creates the collections of child entities.
        /// </summary>
        public override void OnCreated()
        {
            m_itreecollServerUsers = new DictionaryList(SQLObject.ServerUser, true);
            m_itreecollSchemas = new DictionaryList(SQLObject.MSSQLSchema, true);
            m_itreecollTables = new DictionaryList(SQLObject.Table, true);
            m_itreecollViews = new DictionaryList(SQLObject.MSSQLView, true);
            m_itreecollTriggers = new DictionaryList(SQLObject.MSSQLTrigger, true);
        }
    }
}
