namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A source column and the target column that it is compared with.
    /// </summary>
    public class ColumnPair
    {
        public ColumnPair(ObjectColumn source, ObjectColumn target)
        {
            Source = source;
            Target = target;
        }

        public ObjectColumn Source { get; private set; }

        public ObjectColumn Target { get; private set; }

        /// <summary>
        /// Whether the values of the two columns are compared and synchronized.
        /// </summary>
        public bool NeedCompare { get; set; }

        /// <summary>
        /// Whether the column is a part of the key that matches the rows of the two objects.
        /// </summary>
        public bool IsKeyColumn { get; set; }
    }
}
