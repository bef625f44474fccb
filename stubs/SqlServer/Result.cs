// A stand-in for Microsoft SQL Server: one result set, or one error, of a statement.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// What a statement gives: rows under named columns, no rows at all (Columns empty), or an error.
    /// </summary>
    public class Result
    {
        public List<string> Names { get; } = new List<string>();
        public List<ColumnKind> Kinds { get; } = new List<ColumnKind>();
        public List<object[]> Rows { get; } = new List<object[]>();
        public int ErrorNumber { get; private set; }
        public string ErrorMessage { get; private set; }
        public string NewDatabase { get; set; }

        public static Result Error(int number, string message)
        {
            return new Result { ErrorNumber = number, ErrorMessage = message };
        }

        public Result Column(string name, ColumnKind kind)
        {
            Names.Add(name);
            Kinds.Add(kind);
            return this;
        }

        public void Add(params object[] row)
        {
            if (row.Length != Names.Count)
            {
                throw new ArgumentException("a row of " + row.Length + " values for " + Names.Count + " columns");
            }
            Rows.Add(row);
        }
    }
}
