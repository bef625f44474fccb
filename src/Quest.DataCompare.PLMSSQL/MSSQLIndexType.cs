namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// Whether an index is a table's primary key.
    /// </summary>
    public enum MSSQLIndexType
    {
        Index,
        Primary
    }
}
