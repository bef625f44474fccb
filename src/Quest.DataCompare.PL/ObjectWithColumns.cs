/*
 * Holds a table or view's columns and writes its data synchronization statements. The DDL methods
 * return empty lists that providers may override. ScriptInsert and ScriptUpdate walk the column
 * pairs of PairObject, which is set by the ObjectPair constructor. They use the same index i for a
 * pair and for its value in the row, and write through a ScriptKeeper. The provider's abstract
 * hooks choose which columns take part and how each value becomes SQL text. Columns stays null
 * until OnCreated runs.
 */
using System;
using System.Collections.Generic;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.IO;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A table or view: an entity with columns, whose data is compared and synchronized.
    /// </summary>
    public abstract class ObjectWithColumns : DatabaseEntity
    {
        #region internal fields

        protected DictionaryList m_itreecollColumns;

        #endregion

        #region public properties

        public DictionaryList Columns
        {
            get { return m_itreecollColumns; }
        }

        /// <summary>
        /// The pair of a source and a target object that this object is a part of.
        /// </summary>
        public ObjectPair PairObject { get; set; }

        /// <summary>
        /// Views report Table too, unless a subclass overrides this.
        /// </summary>
        public override SQLObject ItemType
        {
            get { return SQLObject.Table; }
        }

        #endregion

        #region DDL script

        /// <summary>
        /// An empty list means there is nothing to script, so callers can print the result of any
        /// of these methods unconditionally.
        /// </summary>
        public virtual List<string> ScriptDisableTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptDropPrimaryKeyIndexes()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptCreatePrimaryKeyIndexes()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptDisableForeignKeys()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableForeignKeys()
        {
            return new List<string>();
        }

        #endregion

        #region data script

        public abstract string ScriptBeforeInserts(SyncContext context, SynchOptions syncOptions);

        public abstract string ScriptBeforeUpdates(SyncContext context, SynchOptions syncOptions, List<string> columnList);

        public abstract string ScriptAfterInserts(SyncContext context, SynchOptions syncOptions);

        public abstract string GetQueryForRecordCount(string whereClause);

        public abstract bool CheckCustomFilter(string filterText, out string errorMessage);

        protected abstract bool ShouldIncludeColumnIntoInsert(SynchOptions syncOptions, ObjectColumn targetCol);

        protected abstract bool ShouldIncludeColumnIntoUpdate(SynchOptions syncOptions, ObjectColumn targetCol);

        protected abstract bool ShouldIncludeColumnIntoWhere(SynchOptions syncOptions, ObjectColumn targetCol);

        protected abstract void ConvertDataToSQLString(Object data, ObjectColumn targetColumn, ScriptKeeper sk);

        /// <summary>
        /// Writes the INSERT of one source row into this target object.
        /// </summary>
        /// <param name="values">The row's values, one for each column pair of the object pair.</param>
        public void ScriptInsert(ScriptKeeper sk, SynchOptions syncOptions, object[] values)
        {
            // PairObject must already be set; if it is null, this line throws
            // NullReferenceException.
            List<ColumnPair> pairs = PairObject.ColumnPairs;
            // Holds pair indexes, not columns, so the column list and the VALUES list use the same
            // pairs in the same order.
            List<int> included = new List<int>();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (ShouldIncludeColumnIntoInsert(syncOptions, pairs[i].Target))
                {
                    included.Add(i);
                }
            }
            sk.Write("INSERT INTO " + getScriptName(syncOptions) + " (");
            // For example, with pairs A, B and C where the provider rejects B, included is [0, 2].
            // This gives the quoted names of A and C, and values[0] and values[2] below.
            sk.Write(string.Join(", ", included.ConvertAll(i => pairs[i].Target.NameQuoted)));
            sk.Write(") VALUES (");
            foreach (int i in included)
            {
                // Only the first included index is written without a leading comma.
                sk.Write(i == included[0] ? string.Empty : ", ");
                ConvertDataToSQLString(values[i], pairs[i].Target, sk);
            }
            // Each statement ends with a line break and no statement terminator.
            sk.Write(")" + Environment.NewLine);
        }

        /// <summary>
        /// Writes the UPDATE of the compared columns of one row of this target object, found by its key.
        /// </summary>
        /// <param name="values">The source row's values, one for each column pair of the object pair.</param>
        public void ScriptUpdate(ScriptKeeper sk, SynchOptions syncOptions, object[] values)
        {
            List<ColumnPair> pairs = PairObject.ColumnPairs;
            string separator = string.Empty;
            sk.Write("UPDATE " + getScriptName(syncOptions) + " SET ");
            for (int i = 0; i < pairs.Count; i++)
            {
                // A pair is set only if it is compared, is not part of the row-matching key, and
                // the provider accepts its target column for an update.
                if (pairs[i].NeedCompare && !pairs[i].IsKeyColumn && ShouldIncludeColumnIntoUpdate(syncOptions, pairs[i].Target))
                {
                    sk.Write(separator + pairs[i].Target.NameQuoted + " = ");
                    ConvertDataToSQLString(values[i], pairs[i].Target, sk);
                    separator = ", ";
                }
            }
            sk.Write(" WHERE ");
            // Reset so that the first key condition has no leading AND. For example, key pairs Id
            // and Code with values 1 and 'x' give Id = 1 AND Code = 'x', with the names quoted.
            separator = string.Empty;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].IsKeyColumn && ShouldIncludeColumnIntoWhere(syncOptions, pairs[i].Target))
                {
                    sk.Write(separator + pairs[i].Target.NameQuoted + " = ");
                    ConvertDataToSQLString(values[i], pairs[i].Target, sk);
                    separator = " AND ";
                }
            }
            sk.Write(Environment.NewLine);
        }

        private string getScriptName(SynchOptions syncOptions)
        {
            // With SchemaQualify, the parent's quoted name and a dot come before the object's own
            // quoted name.
            return (syncOptions.SchemaQualify ? Parent.NameQuoted + "." : string.Empty) + NameQuoted;
        }

        #endregion

        /// <summary>
        /// Creates the collection of columns.
        /// </summary>
        public override void OnCreated()
        {
            // ownsItems is left at its default of false, and columns are added under their full
            // names through DictionaryList.Add.
            m_itreecollColumns = new DictionaryList(SQLObject.Column);
        }
    }
}
