/*
 * Produces the SQL Server side of a synchronization script for a table-like object with columns.
 * Column filters decide which target columns go into INSERT, UPDATE and WHERE lists.
 * ScriptBeforeInserts and ScriptBeforeUpdates return warning text, ScriptBeforeInserts also
 * returns SET IDENTITY_INSERT ON, and ScriptAfterInserts returns the matching OFF. The two insert
 * methods share m_containsIdentityColumn, so ScriptBeforeInserts must run before
 * ScriptAfterInserts for the OFF line to appear. ConvertDataToSQLString turns one value into a
 * T-SQL literal based on the column's compatible type, and further methods build row-count queries
 * and check custom filters against the live connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.DataCompareOptions;

using Quest.DataCompare.PL.Helpers;
using Quest.DataCompare.PL.IO;
using Enumerators = Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PLMSSQL
{
	public class MSSQLObjectWithColumns:ObjectWithColumns
    {
        #region internal fields

        /// <summary>
        /// Created by OnCreated, together with m_itreecollIndexes; both are null before it runs.
        /// </summary>
        protected DictionaryList m_itreecollTriggers;
        protected DictionaryList m_itreecollIndexes;
        /// <summary>
        /// Invariant-culture copy with '.' as the decimal separator and no group separator, so
        /// Float and Decimal literals read the same in T-SQL whatever the machine culture.
        /// </summary>
        private NumberFormatInfo m_numFormatInfo;
        /// <summary>
        /// Set by checkForIdentity and read by ScriptAfterInserts to decide whether IDENTITY_INSERT
        /// must be switched off.
        /// </summary>
        private bool m_containsIdentityColumn;
        #endregion

        #region constructor

        public MSSQLObjectWithColumns()
        {
            // InvariantInfo is read-only, so it is cloned before its separators are changed;
            // changing them on the original would throw.
            m_numFormatInfo = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
            m_numFormatInfo.NumberDecimalSeparator = ".";
            m_numFormatInfo.NumberGroupSeparator = "";
        }
        #endregion
		
		#region public properties

        public DictionaryList Triggers
		{
			get
			{
				return m_itreecollTriggers;
			}
		}

        public DictionaryList Indexes
        {
            get
            {
                return m_itreecollIndexes;
            }
        }
		#endregion

        #region check for unsupported column type (UDDT or Timestamp) and identity

        /// <summary>
        /// for UPDATE's or else
        /// for INSERTs use "forUpdate= false" and "columnList=null"
        /// checks for unsupported data types, esp for NON-PK-UDDT columns
        /// </summary>
        private string checkForUnsupportedTypeColumn(SynchOptions syncOptions, List<string> columnList, bool forUpdate)
        {
            string sResult = string.Empty;

            bool containsIdentity = false;
            bool containsTimestamp = false;

            // Only pairs marked NeedCompare are inspected. The column taken is the one belonging
            // to this object: the pair's target when this object is the pair's target, otherwise
            // its source.
            foreach (ColumnPair cp in this.PairObject.ColumnPairs)
            {
                if (cp.NeedCompare)
                {
                    MSSQLColumn mspcol = (this.PairObject.Target == this ? (MSSQLColumn)cp.Target : (MSSQLColumn)cp.Source); 

                    // Inserts and a null list consider every compared column. Updates with a list
                    // consider only the columns named in it.
                    if ((!forUpdate) || (columnList == null) || columnList.Contains(mspcol.Name))
                    {
                        // Identity columns that are part of the key are not flagged.
                        if (mspcol != null && mspcol.IsActualForIgnoreIdentity() && !cp.IsKeyColumn)
                        {
                            containsIdentity = true;
                        }
                        if (mspcol.XType == (byte)MSSQLDataType.Timestamp)
                        {
                            containsTimestamp = true;
                        }
                    }
                }
            }

            // The timestamp message is added for both inserts and updates. Its text comes from the
            // resource table, formatted with this object's Name.
            if (containsTimestamp)
            {
                sResult += string.Format(ResStrHelper.GetResString("Script_Contains_Timestamp"), this.Name) + Environment.NewLine;
            }
            if (containsIdentity && !syncOptions.IgnoreIdentity)
            {
                // The identity message is added only for updates, and only when identity is not
                // ignored. For inserts, identity is handled by checkForIdentity instead.
                if (forUpdate)
                {
                    sResult += ResStrHelper.GetResString("Script_Identity_Update") + Environment.NewLine;
                }
            }

            return sResult;
        }

        /// <summary>
        /// checks for identity
        /// sets ID "Insert"
        /// </summary>
        private string checkForIdentity(SynchOptions syncOptions)
        {
            // When identity is ignored nothing is emitted and m_containsIdentityColumn keeps its
            // earlier value. ScriptAfterInserts also checks IgnoreIdentity, so no OFF line
            // follows.
            if (!syncOptions.IgnoreIdentity)
            {
                m_containsIdentityColumn = false;

                // Stops at the first identity column, since one ON line covers the table.
                foreach (MSSQLColumn mspcol in Columns)
                {
                    if (mspcol.Identity)
                    {
                        m_containsIdentityColumn = true;
                        // With SchemaQualify the parent's quoted name is prepended. For example,
                        // parent P and table T give "SET IDENTITY_INSERT P.T ON".
                        string strSetIdentityObjectName = (syncOptions.SchemaQualify) ? this.Parent.NameQuoted + '.' : string.Empty;
                        strSetIdentityObjectName += this.NameQuoted;

                        return "SET IDENTITY_INSERT " + strSetIdentityObjectName + " ON" + Environment.NewLine;
                    }
                }
            }
            return string.Empty;
        }

        #endregion

        #region definitive method overrides

        #region filters for Columns for insert, update and where

        /// <summary>
        /// Timestamp and computed columns are never included. An identity column is left out only
        /// when IgnoreIdentity is set; otherwise its value is written, relying on IDENTITY_INSERT
        /// being ON.
        /// </summary>
        protected override bool ShouldIncludeColumnIntoInsert(SynchOptions syncOptions, ObjectColumn targetCol)
        {
            MSSQLColumn mspcol = (MSSQLColumn) targetCol;
            if(!syncOptions.IgnoreIdentity || !mspcol.Identity)
            {
                if(!mspcol.IsTypeTimestamp())
                {
                    return !mspcol.IsComputed;
                }
            }
               
            return false;
        }

        /// <summary>
        /// Updates use exactly the insert rules.
        /// </summary>
        protected override bool ShouldIncludeColumnIntoUpdate(SynchOptions syncOptions, ObjectColumn targetCol)
        {
            return ShouldIncludeColumnIntoInsert(syncOptions, targetCol);
        }

        /// <summary>
        /// WHERE lists leave out timestamp, every IsTypeBlob type and xml, so rows are matched on
        /// the remaining columns only.
        /// </summary>
        protected override bool ShouldIncludeColumnIntoWhere(SynchOptions syncOptions, ObjectColumn targetCol)
        {
            MSSQLColumn mspcol = (MSSQLColumn)targetCol;
            return !mspcol.IsTypeTimestamp() && !mspcol.IsTypeBlob() && (mspcol.XType != (byte)MSSQLDataType.Xml);
        }
        #endregion
        
        /// <summary>
        /// This is used before [Updates] and before [Inserts].
        /// Checks for unsupported data types
        /// </summary>
        public override string ScriptBeforeInserts(SyncContext context, SynchOptions syncOptions)
        {
            // Warnings come first, then the IDENTITY_INSERT ON line. That call also records
            // whether ScriptAfterInserts must emit OFF.
            string sResult = checkForUnsupportedTypeColumn(syncOptions, null, false);

            sResult += checkForIdentity(syncOptions);

            return sResult;
        }

        /// <summary>
        /// This is used before each [Update] command is executed.
        /// Checks for unsupported data types
        /// </summary>
        /// <param name="columnList">List of columns to update</param>
        public override string ScriptBeforeUpdates(SyncContext context, SynchOptions syncOptions, List<String> columnList)
        {
            // Returns only warning text; update scripts never switch IDENTITY_INSERT.
            return checkForUnsupportedTypeColumn(syncOptions, columnList, true);
        }

        
        /// <summary>
        /// This is called after all Inserts have been executed
        /// turns off identity if identity was specified in options
        /// </summary>
        public override string ScriptAfterInserts(SyncContext context, SynchOptions syncOptions)
        {
            // Depends on the flag set by an earlier ScriptBeforeInserts call. The object name is
            // built the same way, so the ON and OFF lines name the same table.
            if (!syncOptions.IgnoreIdentity && m_containsIdentityColumn)
            {
                string strSetIdentityObjectName = (syncOptions.SchemaQualify) ? this.Parent.NameQuoted + '.' : String.Empty;
                strSetIdentityObjectName += this.NameQuoted;

                return "SET IDENTITY_INSERT " + strSetIdentityObjectName + " OFF" + Environment.NewLine;
            }
            return string.Empty;
        }

        /// <summary>
        /// Without a where clause, a table with any indexed or primary-key column reads its row
        /// count from sysindexes (the heap or clustered-index row, indid below 2) instead of
        /// running COUNT(*).
        /// </summary>
        public override string GetQueryForRecordCount(string whereClause)
        {
            string tableName = this.Parent.NameQuoted + "." + this.NameQuoted;
            if (string.IsNullOrEmpty(whereClause))
            {
                foreach (MSSQLColumn mspColumn in m_itreecollColumns)
                {
                    if(mspColumn.HasIndex || mspColumn.IsInPrimaryKey)
                    {
                        return string.Format("SELECT rows FROM sysindexes WHERE id=OBJECT_ID(N'{0}') AND indid<2", tableName);
                    }
                }
            }

            // Any where clause forces an exact count. For example, with "x > 1" the query is
            // "SELECT COUNT(*) FROM P.T WHERE x > 1".
            string query = "SELECT COUNT(*) FROM " + tableName;
            if(!string.IsNullOrEmpty(whereClause))
            {
                query+= " WHERE " + whereClause;
            }
           
            return query;
        }

        /// <summary>
        /// Checks custom filter by executing
        /// select top 1 * from table where "filterText"
        /// </summary>
        /// <param name="filterText">criteria for enerated check query</param>        
        /// <param name="errorMessage">out param, error message</param>
        public override bool CheckCustomFilter(string filterText, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Only the exact empty string skips the check.
            if (filterText == string.Empty)
            {
                return true;
            }

            string tableName = this.Parent.NameQuoted + "." + this.NameQuoted;
            string query = string.Format("select top 1 * from {0} where {1}", tableName, filterText);

            try
            {
                // The query runs without reading rows, so what matters is whether the server
                // accepts it. If it throws, the exception message becomes errorMessage and the
                // filter is rejected.
                this.Connection.ExecuteNonQuery(query);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts data, being written to SQL script to T-SQL statements.
        /// Suitable for most cases.
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <param name="targetColumn">If data is mass-responsive column, this parameter holds information, 
        /// obtained from targer DB</param>
        protected override void ConvertDataToSQLString(Object data, ObjectColumn targetColumn, ScriptKeeper sk)
        {

            // A null column writes data.ToString() as is. A timestamp column, or one whose type
            // maps to None, writes nothing at all.
            MSSQLColumn msc = (MSSQLColumn)targetColumn;

            if (msc != null && msc.IsTypeTimestamp()) //should never reach this
                return;

            if (msc == null)
            {
                sk.Write(data.ToString());
                return;
            }

            if (msc.GetCompatibleType() == CommonDatatype.None)
                return;

            // A null value becomes NULL for nullable columns. Otherwise the column's DataDefault
            // text is substituted and formatted like real data, so a default containing getdate is
            // handled by the date branches.
            if (data == null)
            {
                if (msc.IsNullable)
                {
                    sk.Write("NULL");
                    return;
                }

                data = msc.DataDefault;
            }

            switch (msc.GetCompatibleType())
            {
                // A null that reaches this point means DataDefault was null as well, so the helper
                // returns "0".
                case CommonDatatype.Int:
                    if (data == null)
                        sk.Write(checkForNullDataNumberDataTypes(msc));
                    else
                        sk.Write(data.ToString());
                    break;

                case CommonDatatype.String:
                case CommonDatatype.XMLType:
                    if (data == null)
                    {
                        sk.Write("NULL");
                        break;
                    }

                    // National types get an N prefix and embedded quotes are doubled. For example,
                    // O'Brien in an nvarchar column becomes N'O''Brien'.
                    if (msc.IsUnicodeString) 
                    {
                        sk.Write("N");
                    }

                    sk.Write("'");
                    sk.Write(data.ToString().Replace("'", "''"));
                    sk.Write("'");
                    break;

                case CommonDatatype.Float:
                    if (data == null)
                    {
                        sk.Write(checkForNullDataNumberDataTypes(msc));
                        break;
                    }
                    // Formatted with m_numFormatInfo, so 1234.5 is written as 1234.5 even under a
                    // culture that uses a comma. A value that fails to convert falls back to NULL,
                    // the default text, or 0.
                    try
                    {
                        sk.Write(Convert.ToDouble(data).ToString(this.m_numFormatInfo));
                    }
                    catch (Exception e) when (e is InvalidCastException || e is FormatException)
                    {
                        sk.Write(checkForNullDataNumberDataTypes(msc));
                    }
                    break;

                case CommonDatatype.Decimal:
                    if (data == null)
                    {
                        sk.Write(checkForNullDataNumberDataTypes(msc));
                        break;
                    }
                    try
                    {
                        sk.Write(Convert.ToDecimal(data).ToString(this.m_numFormatInfo));
                    }
                    catch (Exception e) when (e is InvalidCastException || e is FormatException)
                    {
                        sk.Write(checkForNullDataNumberDataTypes(msc));
                    }
                    break;

                // A missing value falls back to the quoted default, or else to the text of a zero
                // TimeSpan.
                case CommonDatatype.Time:
                    if (data == null)
                    {
                        if (msc.IsNullable)
                        {
                            sk.Write("NULL");
                            break;
                        }

                        if (!string.IsNullOrEmpty(msc.DataDefault))
                        {
                            sk.Write('\'' + msc.DataDefault + '\'');
                            break;
                        }
                        sk.Write(new TimeSpan(0, 0, 0).ToString());
                        break;
                    }

                    sk.Write('\'' + data.ToString() + '\'');
                    break;

                case CommonDatatype.Date:
                    if (data == null)
                    {
                        sk.Write("NULL");
                        break;
                    }

                    // Empty text writes nothing. Text containing getdate is written verbatim as an
                    // expression rather than a literal.
                    if (string.IsNullOrEmpty(data.ToString()))
                    {
                        sk.Write(string.Empty);
                        break;
                    }

                    if (data.ToString().Contains("getdate"))
                    {
                        sk.Write(data.ToString());
                        break;
                    }


                    if (!(data is DateTime))
                    {
                        data = Convert.ToDateTime(data);
                    }

                    // Keeps only the date part, in the culture-independent yyyy-MM-dd form.
                    sk.Write('\'' + ((DateTime)data).ToString("yyyy-MM-dd") + '\'');
                    break;

                case CommonDatatype.DateTime:
                    if (data == null)
                    {
                        sk.Write("NULL");
                        break;
                    }

                    if (string.IsNullOrEmpty(data.ToString()))
                    {
                        sk.Write(string.Empty);
                        break;
                    }

                    if (data.ToString().Contains("getdate"))
                    {
                        sk.Write(data.ToString());
                        break;
                    }


                    if (!(data is DateTime))
                    {
                        data = Convert.ToDateTime(data);
                    }

                    // DateTime2 keeps up to seven fractional digits and other types up to three. F
                    // drops trailing zeros, so 12:30:45.500 is written as 12:30:45.5 and a whole
                    // second has no fraction. The escaped colons keep the culture's time separator
                    // out.
                    string format = (msc.XType == (byte)MSSQLDataType.DateTime2) ? @"yyyy-MM-ddTHH\:mm\:ss.FFFFFFF" : @"yyyy-MM-ddTHH\:mm\:ss.FFF";

                    sk.Write('\'' + ((DateTime)data).ToString(format) + '\'');
                    break;

                case CommonDatatype.DateTimeOffset:
                    if (data == null)
                    {
                        sk.Write("NULL");
                        break;
                    }

                    if (string.IsNullOrEmpty(data.ToString()))
                    {
                        sk.Write(string.Empty);
                        break;
                    }

                    if (data.ToString().Contains("getdate"))
                    {
                        sk.Write(data.ToString());
                        break;
                    }


                    if (!(data is DateTimeOffset))
                    {
                        // Non-offset values are parsed from their text. The written form ends with
                        // the offset, such as +02:00.
                        data = DateTimeOffset.Parse(data.ToString());
                    }

                    string dateFormat = @"yyyy-MM-ddTHH\:mm\:ss.FFFFFFF zzz";

                    sk.Write('\'' + ((DateTimeOffset)data).ToString(dateFormat) + '\'');
                    break;

                // For bit values a real bool is used directly. Otherwise only "TRUE" in any case,
                // or "1", counts as true; anything else, including null, writes 0.
                case CommonDatatype.Binary:
                    if (data == null)
                    {
                        sk.Write("0");
                        break;
                    }

                    bool bin = false;

                    try
                    {
                        bin = (bool)data;
                    }
                    catch
                    {
                        if (data.ToString().ToUpperInvariant() == "TRUE" || data.ToString() == "1")
                            bin = true;
                    }

                    if (bin)
                        sk.Write("1");
                    else
                        sk.Write("0");

                    break;

                case CommonDatatype.BLOB:
                    if (data == null)
                    {
                         sk.Write("NULL");
                        break;
                    }
                    // The ScriptKeeper writes a non-empty byte array after a 0x prefix, and an
                    // empty one becomes 0x0. Strings become quoted literals, and any other value
                    // is written as its text, or NULL when that text is empty.
                    if (data.GetType() == typeof(byte[]))
                    {
                        byte[] blob = (byte[])data;
                        if (blob.Length > 0)
                        {
                            sk.Write("0x"); 
                            sk.Write(blob);
                        }
                        else
                        {
                            sk.Write("0x0");
                        }
                        break;
                    }

                    if (data.GetType() == typeof(string))
                    {
                        sk.Write("'");
                        sk.Write(data.ToString().Replace("'","''"));
                        sk.Write("'");
                        break;
                    }

                    string hexString = data.ToString();
                    if (hexString.Length == 0)
                        sk.Write("NULL");
                    else
                        sk.Write(hexString);
                    break;

                default:
                    sk.Write(data.ToString());
                    break;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Nullable columns get NULL. Non-nullable ones fall back to their default text, or to 0
        /// when the default is null or empty.
        /// </summary>
        private string checkForNullDataNumberDataTypes(MSSQLColumn mColumn)
        {
            string retVal;
            if (mColumn.IsNullable)
            {
                retVal = "NULL";
            }
            else
            {
                retVal = ((mColumn.DataDefault == string.Empty) || mColumn.DataDefault == null) ? "0" : mColumn.DataDefault;
            }
            return retVal;
        }

        /// <summary>
        /// Creates collections of child objects of the database.
        /// </summary>
        public override void OnCreated()
        {
            // Both collections are created before base.OnCreated runs. Triggers and Indexes stay
            // null until this method is called.
            m_itreecollTriggers = new DictionaryList(Enumerators.SQLObject.MSSQLTriggers, true);
            m_itreecollIndexes = new DictionaryList(Enumerators.SQLObject.MSSQLIndex, true);
            base.OnCreated();
        }
        #endregion
    }
}
