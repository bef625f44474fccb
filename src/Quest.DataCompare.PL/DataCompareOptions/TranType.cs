namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// Whether a synchronization script runs in a transaction.
    /// </summary>
    public enum TranType
    {
        Ignore,
        Transaction
    }
}
