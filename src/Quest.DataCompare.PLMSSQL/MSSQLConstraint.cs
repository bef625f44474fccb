/*
 * Holds the metadata of one table constraint: its key columns, the referenced table and columns,
 * the search condition and flags such as enabled and deferrable. The object type is not fixed:
 * SetType stores whatever SQLObject the loader assigns and ItemType reports it. MSSQLTable reads
 * IsEnabled to decide which foreign keys to script as NOCHECK and later CHECK again. It qualifies
 * their names through Parent and that parent's parent.
 */
#region Using directives

using System;
using System.Collections;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

#endregion

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for MSSQLConstraint.
    /// </summary>
    class MSSQLConstraint : DatabaseEntity
    {
        /// <summary>
        /// These start non-null at construction; the KeyColumns and RefColumns getters return the
        /// live lists, so callers fill them in place.
        /// </summary>
        private NameWithSchema m_RefTable = new NameWithSchema();
        private ArrayList m_alKeyColumns = new ArrayList();
        private ArrayList m_alRefColumns = new ArrayList();
        /// <summary>
        /// Unlike the lists above, Columns and ColumnsRightSequence stay null until OnCreated runs.
        /// </summary>
        protected DictionaryList m_itreecollColumns;
        private ArrayList m_alColumnsRightSequence;
        private SQLObject m_Type;
        private bool m_bIsEnabled;
        private string m_sIncludedColumn;
        private string m_sNotSysName;
        private string m_sSearchCondition;
        private bool m_bIndexUsed;
        private MSSQLIndex m_oIndex;

        private bool m_bIsDeferrable;
        private bool m_bIsDeferred;

        public ArrayList KeyColumns
        {
            get { return m_alKeyColumns; }
        }

        public ArrayList RefColumns
        {
            get { return m_alRefColumns; }
        }

        public NameWithSchema RefTable
        {
            get { return m_RefTable; }
            set { m_RefTable = value; }
        }

        public DictionaryList Columns
        {
            get { return m_itreecollColumns; }
        }

        public ArrayList ColumnsRightSequence
        {
            get { return m_alColumnsRightSequence; }
        }

        public bool IsEnabled
        {
            get { return m_bIsEnabled; }
            set { m_bIsEnabled = value; }
        }

        public bool IndexUsed
        {
            get { return m_bIndexUsed; }
            set { m_bIndexUsed = value; }
        }

        public MSSQLIndex Index
        {
            get { return m_oIndex; }
            set { m_oIndex = value; }
        }

        /// <summary>
        /// Returns the default SQLObject value until SetType is called.
        /// </summary>
        public override SQLObject ItemType
        {
            get { return m_Type; }
        }

        public string IncludedColumn
        {
            get { return m_sIncludedColumn; }
            set { m_sIncludedColumn = value; }
        }

        public string NotSysName
        {
            get { return m_sNotSysName; }
            set { m_sNotSysName = value; }
        }

        public string SearchCondition
        {
            get { return m_sSearchCondition; }
            set { m_sSearchCondition = value; }
        }

        public void SetType(SQLObject type)
        {
            m_Type = type;
        }

        public override void OnCreated()
        {
            m_itreecollColumns = new DictionaryList(SQLObject.Column);
            m_alColumnsRightSequence = new ArrayList();
        }

        public bool IsDeferrable
        {
            get { return m_bIsDeferrable; }
            set { m_bIsDeferrable = value; }
        }

        public bool IsDeferred
        {
            get { return m_bIsDeferred; }
            set { m_bIsDeferred = value; }
        }

        /// <summary>
        /// Casts Parent to Database, so reading this on a constraint whose parent is another type
        /// throws InvalidCastException.
        /// </summary>
        public Database Container
        {
            get { return (Database)Parent; }
        }
    }


}
