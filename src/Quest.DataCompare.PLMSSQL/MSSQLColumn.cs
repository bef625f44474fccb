/*
 * Describes one SQL Server column for the data-compare layer. The raw type code in XType drives
 * every type decision: it is cast to MSSQLDataType and switched on to report length, a display
 * type name, the blob, timestamp and GUID checks, key eligibility and a CommonDatatype.
 * GetCompatibleType is the central mapping. The ignore-case and ignore-whitespace checks build on
 * it, and so does GetStringForOrderBy, which picks a CAST so that columns of different compatible
 * types can be ordered together. The other members are plain stored values, such as identity,
 * computed and user-type details, that callers fill in.
 */
using System;
using System.Diagnostics;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PLMSSQL
{
    public class MSSQLColumn:ObjectColumn
    {
        private String m_sDatatype;
        private String m_sExtra; // DEFAULT
        /// <summary>
        /// Raw type code. Each type-based member casts it to MSSQLDataType, so a code with no
        /// matching enum member falls through to the default branches: stored length, bare name,
        /// not a blob, CommonDatatype.None and usable as a key.
        /// </summary>
        private byte m_XType;
        /// <summary>
        /// Stored length. A value of -1 is shown as "(max)" by NativeTypeName for the character and
        /// binary types.
        /// </summary>
        private int m_length;
        private Int32 m_nScale;
        private Boolean m_bIsIdentity;
        private Boolean m_bIsComputed;
        private int m_nColID;
        /// <summary>
        /// Compared with XType in NativeTypeName. When the two differ, the type name gets a
        /// user-type prefix built from XUserTypeSchema and XUserTypeName.
        /// </summary>
        private int m_nXUserType;
        private string m_sXUserTypeName;
        private string m_XUserTypeSchema;
        private string m_XUserTypeAssembly;
        

        public string XUserTypeName
        {
            get
            {
                return m_sXUserTypeName;
            }
            set
            {
                m_sXUserTypeName = value;
            }
        }

        public byte XType
        {
            get
            {
                return m_XType;
            }
            set
            {
                m_XType = value; 
            }
        }

        public String Datatype
        {
            get
            {
                return m_sDatatype;
            }
            set
            { 
                m_sDatatype = value;
            }
        }

		public String Extra
		{
			get 
            { 
                return m_sExtra; 
            }
            set 
            { 
                m_sExtra = value; 
            }
		}
        /// <summary>
        /// Text and Ntext report Int32.MaxValue whatever was stored. Every other type returns the
        /// stored value unchanged, including -1.
        /// </summary>
        public override int Length
		{
			get 
            {
                MSSQLDataType type = (MSSQLDataType)m_XType;

                switch(type)
                {
                    case MSSQLDataType.Text:
                    case MSSQLDataType.Ntext:
                        return Int32.MaxValue;
                    default:
                        return m_length;
                }
            }
			set
            { 
                m_length = value; 
            }
        }

		public Int32 Scale
		{
			get
            { 
                return m_nScale;
            }
			set
            { 
                m_nScale = value;
            }
        }

        public bool IsPrecise
        {
            get
            {
                return ((m_XType & 256) == 256);
            }
        }

        public bool IsScaled
        {
            get
            {
                return ((m_XType & 768) == 768);
            }
        }

        /// <summary>
        /// Builds a display name from the enum member name of XType. For example, Varchar with
        /// length 50 gives "Varchar(50)", and length -1 gives "Varchar(max)".
        /// </summary>
        public override String NativeTypeName
        {
            get
            {
                String sUDDTPrefix = String.Empty;
                // XType is a byte and XUserType an int. When they differ, the result starts with
                // "UDDT: [schema].[name] FROM " followed by the base type.
                if(this.XType != this.m_nXUserType)
                {
                    sUDDTPrefix = String.Format("UDDT: [{0}].[{1}] FROM ", XUserTypeSchema, XUserTypeName);
                }
                MSSQLDataType type = (MSSQLDataType) m_XType;
                switch (type)
                {
                    case MSSQLDataType.Varbinary:
                    case MSSQLDataType.Varchar:
                    case MSSQLDataType.Binary:
                    case MSSQLDataType.Nvarchar:
                    case MSSQLDataType.Char:
                    case MSSQLDataType.Nchar:
                        {
                            if(m_length == -1) 
                            {
                                return sUDDTPrefix + type + "(max)";
                            }
                            return sUDDTPrefix + type + "(" + m_length + ")";
                        }
                    case MSSQLDataType.Real:
                    case MSSQLDataType.Money:
                    case MSSQLDataType.Float:
                    case MSSQLDataType.Decimal:
                    case MSSQLDataType.Numeric:
                    case MSSQLDataType.Smallmoney:
                        {
                            // With a positive Scale the result is only the type and Scale, with no
                            // UDDT prefix; for example, Decimal with Scale 2 gives "Decimal(2)".
                            // Otherwise the result is the prefix and the bare type name.
                            if (Scale > 0)
                                return type + "(" + Scale + ")";
                            return sUDDTPrefix + type;
                        }
                    default:
                        {
                            // Any assembly name is appended straight after the prefix and before
                            // the type name, with no separator.
                            if (!string.IsNullOrEmpty(m_XUserTypeAssembly))
                            {
                                sUDDTPrefix += m_XUserTypeAssembly;
                            }
                            return sUDDTPrefix + type;
                        }
                }
            }

        }
        public override bool IsTypeSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Joins the parent's FullName and this column's Name with a dot, so Parent must be set
        /// before this is read.
        /// </summary>
        public override string FullName
        {
            get
            {
                return this.Parent.FullName + "." + this.Name; 
            }
        }
        
        /// <summary>
        /// True for image, text, ntext, binary, varbinary and sql_variant. Unlike the BLOB group in
        /// GetCompatibleType, Timestamp is not included here. The WHERE-column filter in
        /// MSSQLObjectWithColumns excludes every type listed here.
        /// </summary>
        public override bool IsTypeBlob()
        {
            MSSQLDataType type = (MSSQLDataType)m_XType;

            switch(type)
            {
                case MSSQLDataType.Ntext:
                case MSSQLDataType.Image:
                case MSSQLDataType.Text:
                case MSSQLDataType.Sql_variant:
                case MSSQLDataType.Varbinary:
                case MSSQLDataType.Binary: 
                    return true;      
            }
                return false;
        }

        public override bool IsTypeTimestamp()
        {
            MSSQLDataType type = (MSSQLDataType)m_XType;

            switch(type)
            {
                case MSSQLDataType.Timestamp:
                    return true;
            }
            return false;
        }

        public override bool IsTypeGUID()
        {
            MSSQLDataType type = (MSSQLDataType)m_XType;

            switch(type)
            {
                case MSSQLDataType.Uniqueidentifier:
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Case-insensitive comparison applies only to columns mapped to CommonDatatype.String,
        /// which includes CLR and Xml columns.
        /// </summary>
        public override bool IsActualForIgnoreCase()
        {
            return GetCompatibleType() == CommonDatatype.String;
        }

        public override bool IsActualForIgnoreWhitespace()
        {
            return GetCompatibleType() == CommonDatatype.String;
        }


        /// <summary>
        /// Maps the SQL Server type to the shared CommonDatatype used for comparing and scripting.
        /// Uniqueidentifier maps to XMLType and Bit to Binary. Any unlisted code maps to None,
        /// which makes ConvertDataToSQLString write nothing for the value.
        /// </summary>
        public override CommonDatatype GetCompatibleType()
        {
            MSSQLDataType type = (MSSQLDataType)m_XType;

            switch(type)
            {
                case MSSQLDataType.Int:
                case MSSQLDataType.Smallint:
                case MSSQLDataType.Tinyint:
                case MSSQLDataType.Bigint:
                    return CommonDatatype.Int;

                case MSSQLDataType.Char:
                case MSSQLDataType.Varchar:
                case MSSQLDataType.Text:
                case MSSQLDataType.Nchar:
                case MSSQLDataType.Nvarchar:
                case MSSQLDataType.Ntext: 
                case MSSQLDataType.CLR:
                case MSSQLDataType.Xml:
                    return CommonDatatype.String;

                case MSSQLDataType.Uniqueidentifier:
                    return CommonDatatype.XMLType;

                case MSSQLDataType.Float:
                case MSSQLDataType.Real:
                    return CommonDatatype.Float;

                case MSSQLDataType.Decimal:
                case MSSQLDataType.Numeric:
                case MSSQLDataType.Smallmoney:
                case MSSQLDataType.Money:
                    return CommonDatatype.Decimal;

                case MSSQLDataType.Datetime:
                case MSSQLDataType.Smalldatetime:
                case MSSQLDataType.DateTime2:
                    return CommonDatatype.DateTime;
                case MSSQLDataType.Datetimeoffset:
                    return CommonDatatype.DateTimeOffset;

                case MSSQLDataType.Date:
                    return CommonDatatype.Date;

                case MSSQLDataType.Time:
                    return CommonDatatype.Time;

                case MSSQLDataType.Bit:
                    return CommonDatatype.Binary;

                case MSSQLDataType.Image:
                case MSSQLDataType.Sql_variant:
                case MSSQLDataType.Varbinary:
                case MSSQLDataType.Binary:
                case MSSQLDataType.Timestamp:
                    return CommonDatatype.BLOB;
            }
            return CommonDatatype.None;
        }

        /// <summary>
        /// Image, text, binary, varbinary, xml, timestamp and sql_variant are rejected as key
        /// columns. Every other code is accepted, including ntext and unlisted codes.
        /// </summary>
        public override bool CanUseAsKeyColumn()
        {
            MSSQLDataType type = (MSSQLDataType) m_XType;
            switch (type)
            {
                case MSSQLDataType.Image:
                case MSSQLDataType.Text:
                case MSSQLDataType.Binary:
                case MSSQLDataType.Varbinary:
                case MSSQLDataType.Xml:
                case MSSQLDataType.Timestamp:
                case MSSQLDataType.Sql_variant:
                    return false;
                default:
                    return true;
            }
        }

        public int ColID
        {
            get 
            { 
                return m_nColID;
            }
            set 
            {
                m_nColID = value;
            }
        }

		public bool Identity
		{
			get 
            {
                return m_bIsIdentity;
            }
            set 
            {
                m_bIsIdentity = value;
            }
		}

		public bool IsComputed
		{
			get 
            {
                return m_bIsComputed;
            }
            set 
            {
                m_bIsComputed = value;
            }
		}

        public string XUserTypeSchema
        {
            get
            {
                return m_XUserTypeSchema;
            }
            set
            {
                m_XUserTypeSchema = value;
            }
        }

        public string XUserTypeAssembly
        {
            get
            {
                return m_XUserTypeAssembly;
            }
            set
            {
                m_XUserTypeAssembly = value;
            }
        }

        public int XUserType
        {
            // DebuggerStepThrough makes the debugger step over these accessors.
            [DebuggerStepThrough]
            get
            {
                return m_nXUserType;
            }
            [DebuggerStepThrough]
            set
            {
                m_nXUserType = value;
            }
        }

        /// <summary>
        /// True for the three national character types. ConvertDataToSQLString uses it to prefix
        /// string literals with N.
        /// </summary>
        internal bool IsUnicodeString
        {
            get
            {
                return this.XType == (byte)MSSQLDataType.Nvarchar || this.XType == (byte)MSSQLDataType.Nchar || this.XType == (byte)MSSQLDataType.Ntext;
            }
        }

        public bool Desc
        {
            get;
            set;
        }

        /// <summary>
        /// CLR-typed columns are selected through their ToString() method so the value arrives as
        /// text. Every column is returned as its quoted expression, then " as ", then uniqueName.
        /// </summary>
        public override string GetStringForSelect(string uniqueName)
        {
            string sNameQuoted;
            if (this.XType == (byte)MSSQLDataType.CLR)
            {
                sNameQuoted = string.Format("{0}.ToString()", this.NameQuoted);
            }
            else
            {
                sNameQuoted = this.NameQuoted;
            }

            return sNameQuoted + " as " + uniqueName;
        }


        /// <summary>
        /// Picks an ORDER BY expression so both sides sort alike. An Int column against a String
        /// target is cast to varchar(100), and a String column against an Int target to bigint.
        /// Other non-CLR strings are cast to varbinary(8000) so the order follows bytes rather than
        /// collation, and uniqueidentifier (XMLType) is cast to varchar(max).
        /// </summary>
        public override string GetStringForOrderBy(string uniqueName, CommonDatatype targetColumnDataType)
        {
            if(this.GetCompatibleType() == CommonDatatype.Int && targetColumnDataType == CommonDatatype.String)
                return "CAST(" + this.NameQuoted + " as varchar(100))";

            else if(this.GetCompatibleType() == CommonDatatype.String && targetColumnDataType == CommonDatatype.Int)
                return "CAST(" + this.NameQuoted + " as bigint)";

            else if(this.GetCompatibleType() == CommonDatatype.String && this.XType != (byte)MSSQLDataType.CLR)
                return "CAST(" + this.NameQuoted + " as varbinary(8000))";

            else if(this.GetCompatibleType() == CommonDatatype.XMLType)
                return "CAST(" + this.NameQuoted + " as varchar(max))";

            // Every other case, including CLR strings without an Int target, orders by the select
            // alias.
            return uniqueName;
        }

        /// <summary>
        /// Only identity columns are subject to the ignore-identity option.
        /// </summary>
        public override bool IsActualForIgnoreIdentity()
        {
            return Identity;
        }
    }
}
