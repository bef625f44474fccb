/*
 * Holds the metadata of one SQL Server trigger as plain settable properties within the database
 * entity tree. Nothing is checked or derived: each property returns exactly what was last
 * assigned. Every string property stays null and Enabled stays false until something assigns them.
 * The class is visible only inside its own assembly.
 */
using System;

using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.DataCompareOptions;

namespace Quest.DataCompare.PLMSSQL
{
    internal class MSSQLTrigger:DatabaseEntity
    {
        #region private fields
        private String m_sDescription;
        private String m_sReferencingNames;
        private String m_sWhenClause;
        private String m_sActionType;
        private String m_sText;
        private bool m_bEnabled;

        #endregion

        #region public properties

		public String Description
		{
			get
            {
                return m_sDescription; 
            } 
			set 
            { 
                m_sDescription = value; 
            }
        }

        public bool Enabled
        {
            get { return m_bEnabled; }
            set { m_bEnabled = value; }
        }

		public String ReferencingNames
		{
			get
            {
                return m_sReferencingNames; 
            }
			set
            { 
                m_sReferencingNames = value; 
            }
         }
		public String WhenClause
		{
			get
            {
                return m_sWhenClause; 
            } 
			set 
            {
                m_sWhenClause = value; 
            }
        }
		public String ActionType
		{
			get
            {
                return m_sActionType; 
            }
			set
            { 
                m_sActionType = value;
            }
        }

		public String Text
		{
			get 
            {
                return m_sText; 
            }
			set
            { 
                m_sText = value; 
            }
        }

		/// <summary>
		/// Identifies this entity to shared code as a SQL Server trigger. This matches the
		/// MSSQLTriggers collection type that MSSQLObjectWithColumns creates for its Triggers.
		/// </summary>
		public override SQLObject ItemType
		{
			get
			{
				return SQLObject.MSSQLTrigger;
			}
		}

		#endregion
    }
}
