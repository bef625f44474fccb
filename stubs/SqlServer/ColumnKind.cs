// A stand-in for Microsoft SQL Server: the column types of its answers.
namespace SqlServerStandIn
{
    /// <summary>
    /// The kinds of column that the stand-in sends.
    /// </summary>
    public enum ColumnKind
    {
        NVarChar,
        TinyInt,
        Int,
        Bit,
        DateTime
    }
}
