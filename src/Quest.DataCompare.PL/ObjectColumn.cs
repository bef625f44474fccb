/*
 * Describes a column of a table or view without tying it to one provider. It has settable flags
 * for nullability, default, keys, index and uniqueness, which are filled in by whoever builds the
 * column, and abstract type rules that each provider subclass supplies.
 */
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// A column of a table or view; the provider tells its type rules.
    /// </summary>
    public abstract class ObjectColumn : DatabaseEntity
    {
        #region public properties

        public bool IsNullable { get; set; }

        /// <summary>
        /// The column's default, as the server writes it, or null.
        /// </summary>
        public string DataDefault { get; set; }

        public bool IsInPrimaryKey { get; set; }

        public bool HasIndex { get; set; }

        public bool Unique { get; set; }

        public bool IsInForeignKey { get; set; }

        public override SQLObject ItemType
        {
            get { return SQLObject.Column; }
        }

        #endregion

        #region type rules

        public abstract int Length { get; set; }

        public abstract string NativeTypeName { get; }

        public abstract bool IsTypeSupported { get; }

        public abstract bool IsTypeBlob();

        public abstract bool IsTypeTimestamp();

        public abstract bool IsTypeGUID();

        public abstract bool IsActualForIgnoreCase();

        public abstract bool IsActualForIgnoreWhitespace();

        public abstract bool IsActualForIgnoreIdentity();

        /// <summary>
        /// Maps the native type to a CommonDatatype, so that columns of different providers or
        /// native types can be matched for comparison.
        /// </summary>
        public abstract CommonDatatype GetCompatibleType();

        public abstract bool CanUseAsKeyColumn();

        public abstract string GetStringForSelect(string uniqueName);

        /// <summary>
        /// Takes the paired column's CommonDatatype, so the ORDER BY expression can depend on the
        /// type of the column on the other side.
        /// </summary>
        public abstract string GetStringForOrderBy(string uniqueName, CommonDatatype targetColumnDataType);

        #endregion
    }
}
