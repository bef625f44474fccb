namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// Options of a synchronization script.
    /// </summary>
    public class SynchOptions
    {
        public bool IgnoreIdentity { get; set; }

        public bool SchemaQualify { get; set; }

        public TranType TransactionType { get; set; }
    }
}
