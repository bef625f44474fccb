using System.Collections;
using System.Collections.Generic;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Entities of one kind, in the order they were added, found by key or by position.
    /// </summary>
    public class DictionaryList : IEnumerable<DatabaseEntity>
    {
        private List<DatabaseEntity> m_items = new List<DatabaseEntity>();
        private Dictionary<string, DatabaseEntity> m_dictionary = new Dictionary<string, DatabaseEntity>();

        /// <param name="itemType">The kind of the entities.</param>
        /// <param name="ownsItems">Whether the entities are the list's own children.</param>
        public DictionaryList(SQLObject itemType, bool ownsItems = false)
        {
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// The entity under the key, or null.
        /// </summary>
        public DatabaseEntity this[string key]
        {
            get
            {
                DatabaseEntity entity;
                return m_dictionary.TryGetValue(key, out entity) ? entity : null;
            }
        }

        public DatabaseEntity this[int index]
        {
            get { return m_items[index]; }
        }

        /// <summary>
        /// Adds the entity under its full name.
        /// </summary>
        public void Add(DatabaseEntity entity)
        {
            Add(entity.FullName, entity);
        }

        public void Add(string key, DatabaseEntity entity)
        {
            m_dictionary.Add(key, entity);
            m_items.Add(entity);
        }

        public bool ContainsKey(string key)
        {
            return m_dictionary.ContainsKey(key);
        }

        public void Remove(string key)
        {
            DatabaseEntity entity;
            if (m_dictionary.Remove(key, out entity))
            {
                m_items.Remove(entity);
            }
        }

        public IEnumerator<DatabaseEntity> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
