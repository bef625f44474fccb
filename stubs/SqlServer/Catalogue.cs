// A stand-in for Microsoft SQL Server: the catalogue that it answers from, read from a JSON file.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SqlServerStandIn
{
    /// <summary>
    /// A server's logins and databases, with their schema objects.
    /// </summary>
    public class Catalogue
    {
        public string Version { get; set; }
        public int CostLimit { get; set; }
        public List<Login> Logins { get; set; } = new List<Login>();
        public List<Db> Databases { get; set; } = new List<Db>();

        public static Catalogue Load(string path)
        {
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), options);
        }

        public class Login
        {
            public string Name { get; set; }
            /// <summary>
            /// Kept and compared as plain text, whereas SQL Server stores only a hash of a login's
            /// password.
            /// </summary>
            public string Password { get; set; }
        }

        public class Db
        {
            public string Name { get; set; }
            public byte CompatibilityLevel { get; set; }
            public bool CaseSensitive { get; set; }
            public bool HasAccess { get; set; } = true;
            public List<string> Users { get; set; } = new List<string>();
            public List<Schema> Schemas { get; set; } = new List<Schema>();
            public List<UserType> Types { get; set; } = new List<UserType>();
            public List<Obj> Tables { get; set; } = new List<Obj>();
            public List<Obj> Views { get; set; } = new List<Obj>();
            public List<DdlTrigger> DdlTriggers { get; set; } = new List<DdlTrigger>();
        }

        public class Schema
        {
            public string Name { get; set; }
            public string Principal { get; set; }
        }

        /// <summary>
        /// An alias type (Base is a system type) or a CLR type (Base is "clr", Assembly its class).
        /// </summary>
        public class UserType
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Schema { get; set; }
            public string Base { get; set; }
            public string Assembly { get; set; }
        }

        /// <summary>
        /// A table or view; Schema is its owner (a user before SQL Server 2005).
        /// </summary>
        public class Obj
        {
            public string Schema { get; set; }
            public string Name { get; set; }
            public List<Column> Columns { get; set; } = new List<Column>();
            public List<Index> Indexes { get; set; } = new List<Index>();
            public List<ForeignKey> ForeignKeys { get; set; } = new List<ForeignKey>();
            public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        }

        public class Column
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public bool Nullable { get; set; } = true;
            public bool Identity { get; set; }
            public bool Computed { get; set; }
            public string Default { get; set; }
        }

        /// <summary>
        /// An index; a key column written "Name DESC" is descending.
        /// </summary>
        public class Index
        {
            public string Name { get; set; }
            public List<string> Columns { get; set; } = new List<string>();
            public List<string> Include { get; set; } = new List<string>();
            public bool Unique { get; set; }
            public bool Clustered { get; set; }
            public bool PrimaryKey { get; set; }
            public bool UniqueKey { get; set; }
            public int FillFactor { get; set; }
            public bool PadIndex { get; set; }
            public bool IgnoreDupKey { get; set; }
            public bool NoRecompute { get; set; }
            public bool AllowPageLocks { get; set; } = true;
            public bool AllowRowLocks { get; set; } = true;
            public string Filter { get; set; }
            public string FileGroup { get; set; } = "PRIMARY";
        }

        public class ForeignKey
        {
            public string Name { get; set; }
            public string Column { get; set; }
            public string RefSchema { get; set; }
            public string RefTable { get; set; }
            public string RefColumn { get; set; }
            public bool Disabled { get; set; }
        }

        public class Trigger
        {
            public string Name { get; set; }
            public bool Disabled { get; set; }
        }

        public class DdlTrigger
        {
            public string Name { get; set; }
            /// <summary>The events it fires on, comma separated.</summary>
            public string Event { get; set; }
            public bool Disabled { get; set; }
        }
    }
}
