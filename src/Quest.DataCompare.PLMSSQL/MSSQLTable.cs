/*
 * Holds the metadata of a SQL Server table and turns its triggers, key constraints, indexes and
 * foreign keys into T-SQL statements, one string per statement. Drop and create scripts go through
 * shared generate helpers that AzureTable also uses. The index option text depends on whether the
 * parent connection is Azure and on ServerVersion.Major. ScriptDisableForeignKeys records the keys
 * it disables and ScriptEnableForeignKeys re-enables exactly those, so the disable call must come
 * first. Statements qualify objects by the item's grandparent and parent names, for example
 * [dbo].[Orders].
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Text;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

#endregion

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for MSSQLTable.
    /// </summary>
    public class MSSQLTable : MSSQLObjectWithColumns
    {
        /// <summary>
        /// Both foreign key collections are created in OnCreated and are null before it runs.
        /// </summary>
        private DictionaryList         m_itreecollKeysForeign;
        private DictionaryList         m_itreecollFKeysFrom;

        private string                 m_sRowFormat;
        private int                    m_nMinRows; 
        private int                    m_nMaxRows; 
        private int                    m_nAvgRowLength; 
        private int                    m_nAutoIncrement; 
        private string                 m_sUnionExtension;
        private string                 m_sInsertMethod;
        private string	               m_sCreateOptions;
        private string                 m_sComment;
        private int                    m_nPackKeys;
        private int                    m_nChecksum;
        private int                    m_nDelayKeyWrite;
        /// <summary>
        /// Holds the foreign keys the last ScriptDisableForeignKeys call disabled; it is null until
        /// that call, so calling ScriptEnableForeignKeys first throws NullReferenceException.
        /// </summary>
        private List<MSSQLConstraint>  m_disabledForeignKeys;

        public DictionaryList KeysForeign { get { return m_itreecollKeysForeign; } }
        public DictionaryList FKeysFrom { get { return m_itreecollFKeysFrom; } }

        public string RowFormat { get { return m_sRowFormat; } set { m_sRowFormat = value; } }
        public int MinRows { get { return m_nMinRows; } set { m_nMinRows = value; } }
        public int MaxRows { get { return m_nMaxRows; } set { m_nMaxRows = value; } }
        public int AvgRowLength { get { return m_nAvgRowLength; } set { m_nAvgRowLength = value; } }
        public int AutoIncrement { get { return m_nAutoIncrement; } set { m_nAutoIncrement = value; } }
        public string UnionExtension { get { return m_sUnionExtension; } set { m_sUnionExtension = value; } }
        public string InsertMethod { get { return m_sInsertMethod; } set { m_sInsertMethod = value; } }
        public string CreateOptions { get { return m_sCreateOptions; } set { m_sCreateOptions = value; } }
        public string Comment { get { return m_sComment; } set { m_sComment = value; } }
        public int PackKeys { get { return m_nPackKeys; } set { m_nPackKeys = value; } }
        public int Checksum { get { return m_nChecksum; } set { m_nChecksum = value; } }
        public int DelayKeyWrite { get { return m_nDelayKeyWrite; } set { m_nDelayKeyWrite = value; } }
        public MSSQLIndex PrimaryKey { get { return m_PrimaryKey; } set { m_PrimaryKey = value; } }
        private MSSQLIndex              m_PrimaryKey;

        public override SQLObject ItemType
        {
            get { return SQLObject.Table; }
        }


        public override void OnCreated()
        {
            // The collections are set up before base.OnCreated runs.
            m_itreecollKeysForeign = new DictionaryList(SQLObject.KeyForeign, true);
            m_itreecollFKeysFrom = new DictionaryList(SQLObject.KeyForeign, true);
            base.OnCreated();
        }

        /// <summary>
        /// Only triggers flagged Enabled are disabled, and ScriptEnableTriggers re-enables that
        /// same set, so triggers already off stay off. Example output: ALTER TABLE [dbo].[Orders]
        /// DISABLE TRIGGER [trg];
        /// </summary>
        public override List<string> ScriptDisableTriggers()
        {
            List<string> result = new List<string>();
            foreach (MSSQLTrigger item in m_itreecollTriggers)
            {
                if (item.Enabled)
                {
                    result.Add(
                        "ALTER TABLE " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted +
                        " DISABLE TRIGGER " + item.NameQuoted + ";" + Environment.NewLine);
                }
            }
            return result;
        }

        public override List<string> ScriptEnableTriggers()
        {
            List<string> result = new List<string>();
            foreach (MSSQLTrigger item in m_itreecollTriggers)
            {
                if (item.Enabled)
                {
                    result.Add(
                        "ALTER TABLE " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted +
                        " ENABLE TRIGGER " + item.NameQuoted + ";" + Environment.NewLine);
                }
            }
            return result;
        }

        /// <summary>
        /// Scripts every index of the table, keys and plain indexes alike, in collection order.
        /// </summary>
        public override List<string> ScriptDropPrimaryKeyIndexes()
        {
            List<string> result = new List<string>();
            foreach (MSSQLIndex item in m_itreecollIndexes)
            {
                generateScriptDropPrimaryKeyIndex(result, item);
            }

            return result;

        }

        internal void generateScriptDropPrimaryKeyIndex(List<string> result, MSSQLIndex item)
        {
            // Primary and unique keys are constraints and are dropped through ALTER TABLE; plain
            // indexes use DROP INDEX.
            if (item.IsPrimaryKey || item.IsUniqueKey)
            {
                result.Add(
                    "ALTER TABLE " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted +
                    " DROP CONSTRAINT " + item.NameQuoted + Environment.NewLine);
            }
            else
            {
                // Major version 9 (SQL Server 2005) and later accept DROP INDEX [IX] ON [dbo].[T];
                // older versions get the three-part form DROP INDEX [dbo].[T].[IX].
                if (ServerVersion.Major >= 9)
                {

                    result.Add(
                        "DROP INDEX " + item.NameQuoted + " ON " + item.Parent.Parent.NameQuoted + "." +
                        item.Parent.NameQuoted + Environment.NewLine);
                }
                else
                {
                    result.Add(
                        "DROP INDEX " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted + "." +
                        item.NameQuoted + Environment.NewLine);
                }
            }
        }

        public override List<string> ScriptCreatePrimaryKeyIndexes()
        {
            List<string> result = new List<string>();

            foreach (MSSQLIndex item in m_itreecollIndexes)
            {
                generateScriptCreatePrimaryKeyIndex(result, item);
            }

            return result;
        }

        internal void generateScriptCreatePrimaryKeyIndex(List<string> result, MSSQLIndex item)
        {
            StringBuilder builder = new StringBuilder();
            // Key constraints use ALTER TABLE ... ADD CONSTRAINT with PRIMARY KEY or UNIQUE and
            // with CLUSTERED or NONCLUSTERED from IsClustered; IsUnique is only consulted for
            // plain indexes. Example: ALTER TABLE [dbo].[T] ADD CONSTRAINT [PK_T] PRIMARY KEY
            // CLUSTERED ([Id] ASC) followed by the options.
            if (item.IsUniqueKey || item.IsPrimaryKey)
            {
                builder.Append("ALTER TABLE ");
                builder.Append(item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted);
                builder.Append(" ADD CONSTRAINT ");
                builder.Append(item.NameQuoted);
                if (item.IsPrimaryKey)
                {
                    builder.Append(" PRIMARY KEY ");
                }
                else builder.Append(" UNIQUE ");

                builder.Append(item.IsClustered ? " CLUSTERED " : " NONCLUSTERED ");

                builder.Append(getIndexColumns(item));
                builder.Append(getScriptRelationalIndexOptions(item));
            }
            else
            {
                builder.Append("CREATE ");
                if (item.IsUnique)
                {
                    builder.Append("UNIQUE ");
                }
                builder.Append(item.IsClustered ? "CLUSTERED " : "NONCLUSTERED ");
                builder.Append("INDEX ");
                builder.Append(item.NameQuoted);
                builder.Append(" ON ");
                builder.Append(item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted);
                builder.Append(Environment.NewLine);
                builder.Append(getIndexColumns(item));

                // A filter is scripted only for plain indexes, between the column list and the
                // WITH options.
                if (!String.IsNullOrEmpty(item.Filer))
                {
                    builder.Append("WHERE " + item.Filer);
                    builder.Append(Environment.NewLine);
                }
                builder.Append(getScriptRelationalIndexOptions(item));
            }
            // The filegroup clause follows the options in both branches, for example ON [PRIMARY].
            if (!String.IsNullOrEmpty(item.FileGroup))
            {
                builder.Append(string.Format("ON [{0}]", item.FileGroup));
                builder.Append(Environment.NewLine);
            }

            // Each script ends with an extra blank line, separating statements when the list is
            // joined.
            builder.Append(Environment.NewLine);
            result.Add(builder.ToString());
        }

        /// <summary>
        /// Builds the key column list and the optional INCLUDE list. Example: keys A ascending and
        /// B descending with included C and D give "([A] ASC, [B] DESC)", a newline, then " INCLUDE
        /// ([C],[D]) " and a newline.
        /// </summary>
        string getIndexColumns(MSSQLIndex item)
        {
            StringBuilder builder = new StringBuilder("(");

            string sIncludedColumns = string.Empty;
            foreach (MSSQLColumn column in item.IndexedColumns.Values)
            {
                builder.Append(column.NameQuoted);
                builder.Append(column.Desc ? " DESC, " : " ASC, ");
            }
            // Removes the ", " after the last key column; with no indexed columns the builder
            // holds only "(" and Remove throws ArgumentOutOfRangeException, so at least one key
            // column is required.
            builder.Remove(builder.Length - 2, 2);
            builder.Append(")");
            builder.Append(Environment.NewLine);
            foreach (MSSQLColumn column in item.IncludedColumns.Values)
                sIncludedColumns = sIncludedColumns + column.NameQuoted + ',';
            // TrimEnd drops the final comma; no included columns leaves an empty string and no
            // INCLUDE clause.
            sIncludedColumns = sIncludedColumns.TrimEnd(',');
            if (!string.IsNullOrEmpty(sIncludedColumns))
            {
                builder.Append(" INCLUDE (" + sIncludedColumns + ") ");
                builder.Append(Environment.NewLine);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Chooses the option syntax: Azure first regardless of version, then the older form for
        /// major versions below 9, else the full WITH (...) list. Parent.Connection must be an
        /// MSSQLConnection for the cast to succeed.
        /// </summary>
        private string getScriptRelationalIndexOptions(MSSQLIndex item)
        {
            if (((MSSQLConnection)Parent.Connection).IsAzure)
            {
                return getScriptRelationalIndexOptionsforAzure(item);
            }
            if (ServerVersion.Major < 9)
            {
                return getScriptRelationalIndexOptionsforSql2000(item);
            }
            StringBuilder builder = new StringBuilder();
            builder.Append("WITH (");
            builder.Append(string.Format("PAD_INDEX = {0}, " + Environment.NewLine, (item.IndexPadding ? "ON" : "OFF")));
            builder.Append(string.Format("FILLFACTOR = {0}, " + Environment.NewLine, item.FillFactor));
            builder.Append(string.Format("IGNORE_DUP_KEY = {0}, " + Environment.NewLine, (item.IgnoreDuplKeys ? "ON" : "OFF")));
            builder.Append(string.Format("STATISTICS_NORECOMPUTE = {0}, " + Environment.NewLine, (item.StatsNoRecompute ? "ON" : "OFF")));
            // The stored flags say what is disallowed, so they are inverted: DisallowRowLock true
            // yields ALLOW_ROW_LOCKS = OFF.
            builder.Append(string.Format("ALLOW_ROW_LOCKS = {0}, " + Environment.NewLine, (item.DisallowRowLock ? "OFF" : "ON")));
            builder.Append(string.Format("ALLOW_PAGE_LOCKS = {0} " + Environment.NewLine, (item.DisallowPageLock ? "OFF" : "ON")));
            builder.Append(") ");
            builder.Append(Environment.NewLine);
            return builder.ToString();
        }

        /// <summary>
        /// Only IGNORE_DUP_KEY and STATISTICS_NORECOMPUTE are scripted for Azure; padding, fill
        /// factor and lock options are left out.
        /// </summary>
        private static string getScriptRelationalIndexOptionsforAzure(MSSQLIndex item)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("WITH (");
            builder.Append(string.Format("IGNORE_DUP_KEY = {0}, " + Environment.NewLine, (item.IgnoreDuplKeys ? "ON" : "OFF")));
            builder.Append(string.Format("STATISTICS_NORECOMPUTE = {0}" + Environment.NewLine, (item.StatsNoRecompute ? "ON" : "OFF")));
            builder.Append(") ");
            builder.Append(Environment.NewLine);
            return builder.ToString();
        }
        /// <summary>
        /// Produces the older WITH syntax with bare option keywords: FILLFACTOR is always written,
        /// and the padding, duplicate-key and statistics flags only for plain indexes.
        /// </summary>
        private static string getScriptRelationalIndexOptionsforSql2000(MSSQLIndex item)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(string.Format("FILLFACTOR = {0}, " + Environment.NewLine, item.FillFactor));
            if (!item.IsPrimaryKey && !item.IsUniqueKey)
            {
                if (item.IndexPadding)
                {
                    builder.Append("PAD_INDEX, " + Environment.NewLine);

                }
                if (item.IgnoreDuplKeys)
                {
                    builder.Append("IGNORE_DUP_KEY, " + Environment.NewLine);

                }

                if (item.StatsNoRecompute)
                {
                    builder.Append("STATISTICS_NORECOMPUTE, " + Environment.NewLine);

                }
            }
            // Removes the ", " that sits just before the final line break. Example with a
            // two-character line break: "FILLFACTOR = 90, \r\nPAD_INDEX, \r\n" becomes "FILLFACTOR
            // = 90, \r\nPAD_INDEX\r\n".
            builder.Remove(builder.Length - 2 - Environment.NewLine.Length, 2);
            // The FILLFACTOR entry is always present, so the text is never empty and always starts
            // with WITH.
            if (builder.Length > 0)
            {
                builder.Insert(0, "WITH ");
            }
            return builder.ToString();
        }

        public override List<string> ScriptDisableForeignKeys()
        {
            // A fresh list on each call, so a second disable call replaces the keys recorded by
            // the first.
            m_disabledForeignKeys = new List<MSSQLConstraint>();
            List<string> result = new List<string>();

            foreach (MSSQLConstraint item in m_itreecollKeysForeign)
            {
                // Keys already disabled are neither scripted nor recorded, so the matching enable
                // script leaves them disabled.
                if (!item.IsEnabled)
                {
                    continue;
                }
                result.Add(
                    "ALTER TABLE " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted +
                    " NOCHECK CONSTRAINT " + item.NameQuoted + Environment.NewLine);
                m_disabledForeignKeys.Add(item);
            }
            return result;
        }

        public override List<string> ScriptEnableForeignKeys()
        {
            List<string> result = new List<string>();

            // Re-enables only the recorded keys with CHECK CONSTRAINT, in the order they were
            // disabled.
            foreach (MSSQLConstraint item in m_disabledForeignKeys)
            {
                result.Add(
                    "ALTER TABLE " + item.Parent.Parent.NameQuoted + "." + item.Parent.NameQuoted +
                    " CHECK CONSTRAINT " + item.NameQuoted + Environment.NewLine);
            }
            return result;
        }

    }
}
