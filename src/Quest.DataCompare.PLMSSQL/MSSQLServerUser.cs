/*
 * Represents a server user as a Database-derived entry whose item type is reported as
 * SQLObject.ServerUser, adding no other behavior.
 */
#region Using directives

using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.IO;

#endregion

namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Summary description for MSSQLServerUser.
    /// </summary>
    public class MSSQLServerUser : PL.Database
    {
        public override SQLObject ItemType
        {
            get { return SQLObject.ServerUser; }
        }

    }
}
