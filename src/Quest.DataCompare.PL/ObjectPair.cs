using System.Collections.Generic;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A source table or view and the target that it is compared with.
    /// </summary>
    public class ObjectPair
    {
        private List<ColumnPair> m_columnPairs = new List<ColumnPair>();

        /// <summary>
        /// Pairs the two objects; each of them knows the pair from then on.
        /// </summary>
        public ObjectPair(ObjectWithColumns source, ObjectWithColumns target)
        {
            Source = source;
            Target = target;
            source.PairObject = this;
            target.PairObject = this;
        }

        public ObjectWithColumns Source { get; private set; }

        public ObjectWithColumns Target { get; private set; }

        public List<ColumnPair> ColumnPairs
        {
            get { return m_columnPairs; }
        }
    }
}
