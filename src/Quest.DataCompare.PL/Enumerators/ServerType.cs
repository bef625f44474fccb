namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Database servers that a provider serves.
    /// </summary>
    public enum ServerType
    {
        SQLServer
    }
}
