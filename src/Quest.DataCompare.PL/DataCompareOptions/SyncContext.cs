namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// The context of a synchronization, passed through to the providers.
    /// </summary>
    public class SyncContext
    {
    }
}
