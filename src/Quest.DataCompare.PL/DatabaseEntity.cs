using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// An entity of a database schema tree: the database itself, a schema, a table, a column...
    /// </summary>
    public abstract class DatabaseEntity
    {
        #region public properties

        public string Name { get; set; }

        public DatabaseEntity Parent { get; set; }

        public virtual string FullName
        {
            get { return Name; }
        }

        /// <summary>
        /// The name, quoted as the server quotes it.
        /// </summary>
        public string NameQuoted
        {
            get { return Server.Quote(Name); }
        }

        /// <summary>
        /// The server of the database that the entity belongs to.
        /// </summary>
        public virtual Server Server
        {
            get { return Parent.Server; }
        }

        public BaseConnection Connection
        {
            get { return Server.Connection; }
        }

        /// <summary>
        /// The version of the server that the database was loaded from.
        /// </summary>
        public virtual ServerVersion ServerVersion
        {
            get { return Parent.ServerVersion; }
        }

        public abstract SQLObject ItemType { get; }

        #endregion

        /// <summary>
        /// Creates the collections of child entities, before anything is added to them.
        /// </summary>
        public virtual void OnCreated()
        {
        }
    }
}
