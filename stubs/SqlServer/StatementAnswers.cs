// A stand-in for Microsoft SQL Server: recognises each statement that the back end sends and
// builds its answer from the catalogue. It is no SQL engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers the statements of one session, in its current database.
    /// </summary>
    public class StatementAnswers
    {
        // system type name: type id, storage length (0: the length is declared)
        private static readonly Dictionary<string, int[]> SystemTypes = new Dictionary<string, int[]>
        {
            { "image", new[] { 34, 16 } }, { "text", new[] { 35, 16 } }, { "uniqueidentifier", new[] { 36, 16 } },
            { "date", new[] { 40, 3 } }, { "time", new[] { 41, 5 } }, { "datetime2", new[] { 42, 8 } },
            { "datetimeoffset", new[] { 43, 10 } }, { "tinyint", new[] { 48, 1 } }, { "smallint", new[] { 52, 2 } },
            { "int", new[] { 56, 4 } }, { "smalldatetime", new[] { 58, 4 } }, { "real", new[] { 59, 4 } },
            { "money", new[] { 60, 8 } }, { "datetime", new[] { 61, 8 } }, { "float", new[] { 62, 8 } },
            { "sql_variant", new[] { 98, 8016 } }, { "ntext", new[] { 99, 16 } }, { "bit", new[] { 104, 1 } },
            { "decimal", new[] { 106, 9 } }, { "numeric", new[] { 108, 9 } }, { "smallmoney", new[] { 122, 4 } },
            { "bigint", new[] { 127, 8 } }, { "varbinary", new[] { 165, 0 } }, { "varchar", new[] { 167, 0 } },
            { "binary", new[] { 173, 0 } }, { "char", new[] { 175, 0 } }, { "timestamp", new[] { 189, 8 } },
            { "nvarchar", new[] { 231, 0 } }, { "nchar", new[] { 239, 0 } }, { "clr", new[] { 240, -1 } },
            { "xml", new[] { 241, -1 } }
        };

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "and", "or", "not", "null", "is", "like", "in", "between", "exists", "escape", "collate", "case", "when", "then", "else", "end"
        };

        private const string Quoted = "'((?:[^']|'')*)'";
        private StandInServer m_server;
        private List<string[]> m_filter;

        public StatementAnswers(StandInServer server)
        {
            m_server = server;
        }

        /// <summary>
        /// The session's current database.
        /// </summary>
        public Catalogue.Db Database { get; set; }

        public Catalogue.Db FindDatabase(string name)
        {
            return m_server.Catalogue.Databases.Find(d => same(d.Name, name));
        }

        /// <summary>
        /// Picks the answer by substrings of the lower-cased text, in this order, and runs nothing.
        /// SQL Server parses and executes the batch instead, so a statement that matches none of
        /// these gets error 50000 here even where SQL Server would run it.
        /// </summary>
        public Result Answer(string text)
        {
            string q = Regex.Replace(text, @"\s+", " ").Trim();
            string l = q.ToLowerInvariant();
            m_filter = Regex.Matches(q, "= " + Quoted + " AND [^=']+ = " + Quoted + @"\)")
                .Select(m => new[] { unquote(m.Groups[1].Value), unquote(m.Groups[2].Value) }).ToList();

            if (l.StartsWith("use "))
                return use(q);
            if (l.Contains("serverproperty('engineedition')"))
                return single(string.Empty, ColumnKind.Int, m_server.IsAzure ? 5 : 3);
            if (l.Contains("serverproperty('productversion')"))
                return single(string.Empty, ColumnKind.NVarChar, m_server.Catalogue.Version);
            if (l.Contains("syscurconfigs"))
            {
                Result threshold = single("serverthreshold", ColumnKind.Int, m_server.CostLimit);
                setCostLimit(l);
                return threshold;
            }
            if (l.Contains("sp_configure"))
            {
                setCostLimit(l);
                return new Result();
            }
            if (l.Contains(" as readtime"))
                return databaseOptions(q);
            if (l.Contains("master.dbo.sysdatabases"))
                return databases(l.Contains("has_dbaccess"));
            if (l.Contains("[padindex]"))
                return indexes(l);
            if (l.Contains("[reftablename]"))
                return foreignKeys();
            if (l.Contains("'istrigger'"))
                return triggers();
            if (l.Contains("sys.triggers"))
                return ddlTriggers();
            if (l.Contains("[xusertypename]"))
                return columns();
            if (l.Contains("is_user_defined"))
                return userTypes();
            if (l.Contains("from sysusers u"))
                return users();
            if (l.Contains("from sys.schemas"))
                return schemas();
            if (l.Contains("o.type='v'") || l.Contains("n'isview')=1"))
                return objects(Database.Views);
            if (l.Contains("sys.tables") || l.Contains("n'istable')=1"))
                return objects(Database.Tables);
            if (l.StartsWith("select top 1 * from "))
                return customFilter(q);
            return Result.Error(50000, "The SQL Server stand-in does not know this statement: " + q);
        }

        #region statements

        private Result use(string q)
        {
            string name = Regex.Match(q, @"^use \[(.*)\]$", RegexOptions.IgnoreCase).Groups[1].Value.Replace("]]", "]");
            if (m_server.IsAzure)
                return Result.Error(40508, "USE statement is not supported to switch between databases. Use a new connection to connect to a different database.");
            Catalogue.Db db = FindDatabase(name);
            if (db == null)
                return Result.Error(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            Database = db;
            return new Result { NewDatabase = db.Name };
        }

        private void setCostLimit(string l)
        {
            Match m = Regex.Match(l, @"sp_configure 'query governor cost limit', '(\d+)'");
            if (m.Success)
            {
                m_server.CostLimit = int.Parse(m.Groups[1].Value);
            }
        }

        private Result databaseOptions(string q)
        {
            Result result = new Result().Column("readtime", ColumnKind.DateTime).Column("compatibility_level", ColumnKind.TinyInt)
                .Column("casesensitive", ColumnKind.Bit);
            Catalogue.Db db = FindDatabase(unquote(Regex.Match(q, "db.name = N" + Quoted).Groups[1].Value));
            if (db != null)
                result.Add(DateTime.Now, db.CompatibilityLevel, db.CaseSensitive);
            return result;
        }

        private Result databases(bool accessibleOnly)
        {
            Result result = new Result().Column("name", ColumnKind.NVarChar);
            foreach (Catalogue.Db db in m_server.Catalogue.Databases.Where(d => d.HasAccess || !accessibleOnly))
                result.Add(db.Name);
            return result;
        }

        private Result users()
        {
            Result result = new Result().Column("name", ColumnKind.NVarChar).Column("isntuser", ColumnKind.Bit)
                .Column("issqluser", ColumnKind.Bit).Column("hasdbaccess", ColumnKind.Bit);
            // Each user comes back as a SQL user with database access and never as a Windows user.
            // SQL Server's sysusers gives each user's own flags.
            foreach (string user in Database.Users)
                result.Add(user, false, true, true);
            return result;
        }

        private Result schemas()
        {
            Result result = new Result().Column("name", ColumnKind.NVarChar).Column("principal", ColumnKind.NVarChar);
            foreach (Catalogue.Schema schema in Database.Schemas)
                result.Add(schema.Name, schema.Principal);
            return result;
        }

        private Result objects(List<Catalogue.Obj> list)
        {
            Result result = new Result().Column("name", ColumnKind.NVarChar).Column("owner", ColumnKind.NVarChar);
            foreach (Catalogue.Obj obj in list.Where(keep))
                result.Add(obj.Name, obj.Schema);
            return result;
        }

        private Result userTypes()
        {
            Result result = new Result().Column("type_id", ColumnKind.Int).Column("type_name", ColumnKind.NVarChar)
                .Column("schema_type_name", ColumnKind.NVarChar).Column("assembly_class", ColumnKind.NVarChar);
            foreach (Catalogue.UserType type in Database.Types)
                result.Add(type.Id, type.Name, type.Schema, type.Assembly);
            return result;
        }

        private Result columns()
        {
            Result result = new Result();
            foreach (string name in new[] { "name", "parent", "parentowner", "xusertypename", "defaulttext" })
                result.Column(name, ColumnKind.NVarChar);
            foreach (string name in new[] { "colid", "xusertype", "xtype", "length", "precision", "scale" })
                result.Column(name, ColumnKind.Int);
            foreach (string name in new[] { "nullable", "identity", "iscomputed", "istable", "isview" })
                result.Column(name, ColumnKind.Bit);
            foreach (Catalogue.Obj obj in Database.Tables.Concat(Database.Views).Where(keep))
            {
                bool isTable = Database.Tables.Contains(obj);
                for (int i = 0; i < obj.Columns.Count; i++)
                {
                    Catalogue.Column c = obj.Columns[i];
                    var type = typeOf(c.Type);
                    result.Add(c.Name, obj.Name, obj.Schema, type.Name, c.Default,
                        i + 1, type.UserTypeId, type.TypeId, type.Length, type.Precision, type.Scale,
                        c.Nullable, c.Identity, c.Computed, isTable, !isTable);
                }
            }
            return result;
        }

        /// <summary>
        /// The type ids, name and size of a declared type such as "nvarchar(50)", "decimal(10,2)" or a user type.
        /// </summary>
        private (int TypeId, int UserTypeId, string Name, int Length, int Precision, int Scale) typeOf(string declared)
        {
            Match m = Regex.Match(declared, @"^(\w+)(?:\((\w+)(?:,\s*(\d+))?\))?$");
            string name = m.Groups[1].Value;
            string size = m.Groups[2].Value;
            Catalogue.UserType userType = Database.Types.Find(t => same(t.Name, name));
            if (userType != null)
            {
                var baseType = typeOf(userType.Base);
                return (baseType.TypeId, userType.Id, userType.Name, baseType.Length, baseType.Precision, baseType.Scale);
            }
            int[] info = SystemTypes[name.ToLowerInvariant()];
            // A single size on a type whose storage length is fixed goes to the scale, as for
            // time(7) or datetime2(3). So decimal(10) gives precision 0 and scale 10 here, where
            // SQL Server reads it as precision 10 and scale 0.
            int length = info[1], precision = 0, scale = 0;
            if (size == "max")
                length = -1;
            else if (size.Length > 0 && length == 0)
                length = int.Parse(size);
            else if (size.Length > 0 && m.Groups[3].Success)
            {
                precision = int.Parse(size);
                scale = int.Parse(m.Groups[3].Value);
            }
            else if (size.Length > 0)
                scale = int.Parse(size);
            return (info[0], info[0], name, length, precision, scale);
        }

        private Result indexes(string l)
        {
            bool newForm = l.Contains("[isincluded]");
            bool filter = l.Contains("[filter]");
            bool fileGroup = l.Contains("[filegroup]");
            bool allowFlags = l.Contains("i.allow_page_locks as");
            Result result = new Result();
            foreach (string name in new[] { "parent", "parentowner", "name", "column" })
                result.Column(name, ColumnKind.NVarChar);
            foreach (string name in new[] { "unique", "clustered", "istable", "isview", "PadIndex" })
                result.Column(name, ColumnKind.Bit);
            result.Column("FillFactor", ColumnKind.Int);
            foreach (string name in new[] { "IgnoreDuplKeys", "StatsNorecompute", "DisallowPageLocks", "DisallowRowLocks", "desc", "isUniqueKey", "isPrimaryKey" })
                result.Column(name, ColumnKind.Bit);
            if (newForm)
                result.Column("IsIncluded", ColumnKind.Bit);
            if (filter)
                result.Column("Filter", ColumnKind.NVarChar);
            if (fileGroup)
                result.Column("Filegroup", ColumnKind.NVarChar);

            foreach (Catalogue.Obj obj in Database.Tables.Concat(Database.Views).Where(keep))
            {
                bool isTable = Database.Tables.Contains(obj);
                foreach (Catalogue.Index index in obj.Indexes.OrderBy(i => !i.Clustered))
                {
                    var keys = index.Columns.Select(c => (Name: c, Included: false));
                    if (newForm)
                        keys = keys.Concat(index.Include.Select(c => (Name: c, Included: true)));
                    foreach (var key in keys)
                    {
                        bool desc = key.Name.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase);
                        List<object> row = new List<object>
                        {
                            obj.Name, obj.Schema, index.Name, desc ? key.Name.Substring(0, key.Name.Length - 5) : key.Name,
                            index.Unique || index.PrimaryKey || index.UniqueKey, index.Clustered, isTable, !isTable, index.PadIndex,
                            index.FillFactor == 0 ? 100 : index.FillFactor, index.IgnoreDupKey, index.NoRecompute,
                            index.AllowPageLocks == allowFlags, index.AllowRowLocks == allowFlags, desc, index.UniqueKey, index.PrimaryKey
                        };
                        if (newForm)
                            row.Add(key.Included);
                        if (filter)
                            row.Add(index.Filter ?? string.Empty);
                        if (fileGroup)
                            row.Add(index.FileGroup);
                        result.Add(row.ToArray());
                    }
                }
            }
            return result;
        }

        private Result foreignKeys()
        {
            Result result = new Result();
            foreach (string name in new[] { "parent", "parentowner", "name", "reftablename", "reftableowner", "column", "refcolumn" })
                result.Column(name, ColumnKind.NVarChar);
            result.Column("disabled", ColumnKind.Bit);
            foreach (Catalogue.Obj table in Database.Tables.Where(keep))
            {
                foreach (Catalogue.ForeignKey key in table.ForeignKeys)
                    result.Add(table.Name, table.Schema, key.Name, key.RefTable, key.RefSchema, key.Column, key.RefColumn, key.Disabled);
            }
            return result;
        }

        private Result triggers()
        {
            Result result = new Result().Column("id", ColumnKind.Int);
            foreach (string name in new[] { "parent", "parentowner", "name", "owner" })
                result.Column(name, ColumnKind.NVarChar);
            foreach (string name in new[] { "isdisabled", "istable", "isview" })
                result.Column(name, ColumnKind.Bit);
            // Trigger ids count up from 1000 in answer order, so they shift when the object filter
            // drops objects. SQL Server's object ids stay the same whatever the filter.
            int id = 1000;
            foreach (Catalogue.Obj obj in Database.Tables.Concat(Database.Views).Where(keep))
            {
                bool isTable = Database.Tables.Contains(obj);
                foreach (Catalogue.Trigger trigger in obj.Triggers)
                    result.Add(id++, obj.Name, obj.Schema, trigger.Name, obj.Schema, trigger.Disabled, isTable, !isTable);
            }
            return result;
        }

        private Result ddlTriggers()
        {
            Result result = new Result().Column("id", ColumnKind.Int).Column("name", ColumnKind.NVarChar);
            // These ids count up from 2000, one a trigger, and are unlike the object ids SQL
            // Server gives.
            int id = 2000;
            foreach (Catalogue.DdlTrigger trigger in Database.DdlTriggers)
            {
                foreach (string watched in trigger.Event.Split(','))
                {
                    if (!trigger.Disabled && (watched == "ALTER_TABLE" || watched == "DROP_INDEX"))
                        result.Add(id, trigger.Name);
                }
                id++;
            }
            return result;
        }

        /// <summary>
        /// select top 1 * from [s].[t] where filter: no rows, or the error for an unknown table or column.
        /// </summary>
        private Result customFilter(string q)
        {
            string name = @"\[((?:[^\]]|\]\])*)\]";
            Match m = Regex.Match(q, "^select top 1 \\* from " + name + "\\." + name + " where (.*)$", RegexOptions.IgnoreCase);
            string schema = m.Groups[1].Value.Replace("]]", "]");
            string table = m.Groups[2].Value.Replace("]]", "]");
            Catalogue.Obj obj = Database.Tables.Concat(Database.Views).FirstOrDefault(o => same(o.Schema, schema) && same(o.Name, table));
            if (obj == null)
                return Result.Error(208, "Invalid object name '" + schema + "." + table + "'.");
            foreach (Match token in Regex.Matches(m.Groups[3].Value, "N?'(?:[^']|'')*'|" + name + @"|([A-Za-z_@#][\w@#$]*)(\s*\()?|\d+"))
            {
                string column = token.Groups[1].Success ? token.Groups[1].Value.Replace("]]", "]") : token.Groups[2].Value;
                if (column.Length == 0 || token.Groups[3].Success || column.StartsWith("@") || (!token.Groups[1].Success && Keywords.Contains(column)))
                    continue;
                if (!obj.Columns.Exists(c => same(c.Name, column)))
                    return Result.Error(207, "Invalid column name '" + column + "'.");
            }
            Result result = new Result();
            foreach (Catalogue.Column c in obj.Columns)
                result.Column(c.Name, ColumnKind.NVarChar);
            return result;
        }

        #endregion

        private static Result single(string name, ColumnKind kind, object value)
        {
            Result result = new Result().Column(name, kind);
            result.Add(value);
            return result;
        }

        /// <summary>
        /// Whether the object is in the object filter that the statement ends with, if it has one.
        /// </summary>
        private bool keep(Catalogue.Obj obj)
        {
            return m_filter.Count == 0 || m_filter.Exists(f => same(f[0], obj.Schema) && same(f[1], obj.Name));
        }

        private static bool same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string unquote(string text)
        {
            return text.Replace("''", "'");
        }
    }
}
