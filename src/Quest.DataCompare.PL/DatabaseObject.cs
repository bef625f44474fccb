namespace Quest.DataCompare.PL
{
    /// <summary>
    /// One object of the caller's filter for a schema load.
    /// </summary>
    public class DatabaseObject
    {
        public string OwnerName { get; set; }

        public string ObjectName { get; set; }
    }
}
