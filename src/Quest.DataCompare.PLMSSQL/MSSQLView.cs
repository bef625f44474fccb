/*
 * Represents a SQL Server view as an object with columns. It inherits the scripting, column
 * filtering, and trigger and index collections of MSSQLObjectWithColumns, and adds a Constraints
 * collection and a single settable Index.
 */
using System;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PLMSSQL;
using Quest.DataCompare.PL.DataCompareOptions;

namespace Quest.DataCompare.PLMSSQL
{
    public class MSSQLView:MSSQLObjectWithColumns
    {
		#region internal fields
		private DictionaryList m_itreecollConstraints;
        private MSSQLIndex m_index;
		#endregion
		
		#region public properties
        public DictionaryList Constraints
        {
            get
            {
                return m_itreecollConstraints;
            }
        }

        public MSSQLIndex Index
        {
            get
            {
                return m_index;
             }
            set
            { 
                m_index = value; 
            }
         }

		public override SQLObject ItemType
		{
			get
			{
				return SQLObject.MSSQLView;
			}
		}


		#endregion

        /// <summary>
        /// Creates collections of child objects of the database.
        /// </summary>
        public override void OnCreated()
        {
            // Created before base.OnCreated, which adds the trigger and index collections; all
            // three are null until OnCreated runs.
            m_itreecollConstraints = new DictionaryList(SQLObject.MSSQLConstraint, true);
            base.OnCreated();
        }
    }
}
