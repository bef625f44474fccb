namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Kinds of the entities of a database schema tree.
    /// </summary>
    public enum SQLObject
    {
        Database,
        ServerUser,
        MSSQLSchema,
        Table,
        MSSQLView,
        Column,
        Index,
        KeyForeign,
        FKConstraint,
        MSSQLConstraint,
        MSSQLTrigger,
        MSSQLTriggers,
        MSSQLIndex,
        DDLTriggerDatabase
    }
}
