namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A name qualified by its schema.
    /// </summary>
    public class NameWithSchema
    {
        /// <summary>
        /// Both parts are plain, unquoted strings; nothing here checks them, and either may be
        /// null.
        /// </summary>
        public string Name { get; set; }

        public string Schema { get; set; }
    }
}
