/*
 * Represents a SQL Server schema as a Database node whose item type is MSSQLSchema.
 */
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PLMSSQL
{
    public class MSSQLSchema : Database
    {
		public override SQLObject ItemType
		{
			get
			{
				return SQLObject.MSSQLSchema;
			}
		}
    }
}
