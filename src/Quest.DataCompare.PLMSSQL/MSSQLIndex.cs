/*
 * Describes one index with its key and included columns and the options MSSQLTable turns into
 * CREATE INDEX or ADD CONSTRAINT text. Type is what AzureTable uses to find primary indexes.
 * IsPrimaryKey and IsUniqueKey choose between constraint and plain-index scripts in MSSQLTable.
 */
#region Using directives

using System;
using System.Collections;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.IO;
using Quest.DataCompare.PL.Helpers;

#endregion

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for MSSQLIndex.
    /// </summary>
    [Serializable]
    public class MSSQLIndex : DatabaseEntity
    {
        /// <summary>
        /// SortedList keeps entries in key order and scripts list columns in that order, so the
        /// keys decide column positions in the index; both lists stay null until OnCreated.
        /// </summary>
        private SortedList	m_listIndexedColumns;	
        private SortedList	m_listIncludedColumns;	
        private MSSQLIndexType	          m_Type;
        private bool	            m_bIsUnique;
        private bool              m_bIsClustered;
        public bool IsUniqueKey { get; set; }
        public bool IsPrimaryKey { get; set; }

        public SortedList IndexedColumns { get { return m_listIndexedColumns; } }
        public SortedList IncludedColumns { get { return m_listIncludedColumns; } }

        public MSSQLIndexType Type { get { return m_Type; } set { m_Type = value; } }
        public bool IsUnique { get { return m_bIsUnique; } set { m_bIsUnique = value; } }
        public bool IsClustered { get { return m_bIsClustered; } set { m_bIsClustered = value; } }

        #region Data for T-SQL index
        public bool IndexPadding { get; set; }
        public int FillFactor { get; set; }
        public bool IgnoreDuplKeys { get; set; }
        public bool StatsNoRecompute { get; set; }
        public string FileGroup { get; set; }
        /// <summary>
        /// Appended after WHERE when a plain index is scripted; not used for primary and unique key
        /// constraints.
        /// </summary>
        public string Filer { get; set; }       //yeah, filter
        public bool DisallowPageLock { get; set; }
        public bool DisallowRowLock { get; set; }

        #endregion Data for T-SQL index		

        public override SQLObject ItemType
        {
            get { return SQLObject.Index; }
        }

        /// <summary>
        /// Qualified through the parent: a parent FullName of dbo.Orders and an index IX_Date give
        /// dbo.Orders.IX_Date; Parent must be set.
        /// </summary>
        public override string FullName
        {
            get { return Parent.FullName + "." + Name; }
        }

        public override void OnCreated()
        {
            m_listIndexedColumns = new SortedList();
            m_listIncludedColumns = new SortedList();
        }
    }
}
