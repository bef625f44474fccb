namespace Quest.DataCompare.PL
{
    /// <summary>
    /// The parameters of a connection that change while it is used.
    /// </summary>
    public class ConnectionParameters
    {
        /// <summary>
        /// The database that the connection works in; empty for the login's default.
        /// </summary>
        public string CurrentDB { get; set; }
    }
}
