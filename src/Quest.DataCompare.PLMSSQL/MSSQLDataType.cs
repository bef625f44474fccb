/*
 * Names SQL Server's system type ids so that an id read from a column can be cast straight to a
 * member. An id not listed here still casts without error, but gives a value with no name.
 */
namespace Quest.DataCompare.PLMSSQL
{
    /// <summary>
    /// SQL Server's system data types, by their type id (the column's xtype).
    /// </summary>
    public enum MSSQLDataType
    {
        Image = 34,
        Text = 35,
        Uniqueidentifier = 36,
        Date = 40,
        Time = 41,
        DateTime2 = 42,
        Datetimeoffset = 43,
        Tinyint = 48,
        Smallint = 52,
        Int = 56,
        Smalldatetime = 58,
        Real = 59,
        Money = 60,
        Datetime = 61,
        Float = 62,
        Sql_variant = 98,
        Ntext = 99,
        Bit = 104,
        Decimal = 106,
        Numeric = 108,
        Smallmoney = 122,
        Bigint = 127,
        Varbinary = 165,
        Varchar = 167,
        Binary = 173,
        Char = 175,
        Timestamp = 189,
        Nvarchar = 231,
        Nchar = 239,
        /// <summary>
        /// Several types share this one id, so the id alone does not tell which CLR type a column
        /// has.
        /// </summary>
        CLR = 240,
        Xml = 241
    }
}
