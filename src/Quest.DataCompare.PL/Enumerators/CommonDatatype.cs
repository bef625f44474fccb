namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Provider-independent kinds of column data, used to compare and script values.
    /// </summary>
    public enum CommonDatatype
    {
        None,
        Int,
        String,
        XMLType,
        Float,
        Decimal,
        DateTime,
        DateTimeOffset,
        Date,
        Time,
        Binary,
        BLOB
    }
}
