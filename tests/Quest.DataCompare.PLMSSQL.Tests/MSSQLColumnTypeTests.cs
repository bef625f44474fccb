/*
 * Pins down how MSSQLColumn turns its raw type fields into a display name, a length, a common type
 * group and the blob, timestamp, GUID and key flags. Each case builds a column with the helper, so
 * only XType, XUserType and Length are set unless the test sets more. It then reads one derived
 * member back.
 */
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PLMSSQL;
using Xunit;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    public class MSSQLColumnTypeTests
    {
        /// <summary>
        /// Sets XType and XUserType to the same type code, the shape a built-in type has in these
        /// tests. The user-defined cases below move only XUserType away from it, to 257 or 258.
        /// Length defaults to 0, so the flag and type-group cases judge every type at length 0.
        /// </summary>
        private static MSSQLColumn column(MSSQLDataType type, int length = 0)
        {
            return new MSSQLColumn { XType = (byte)type, XUserType = (int)type, Length = length };
        }

        /// <summary>
        /// Variable-length types show their length in parentheses, and -1 becomes (max). Fixed
        /// types such as Int drop the length. Decimal with 9 also shows neither a length nor a
        /// precision.
        /// </summary>
        [Theory]
        [InlineData(MSSQLDataType.Nvarchar, 50, "Nvarchar(50)")]
        [InlineData(MSSQLDataType.Varbinary, -1, "Varbinary(max)")]
        [InlineData(MSSQLDataType.Int, 4, "Int")]
        [InlineData(MSSQLDataType.Decimal, 9, "Decimal")]
        public void NativeTypeNameShowsLengthOrMax(MSSQLDataType type, int length, string expected)
        {
            Assert.Equal(expected, column(type, length).NativeTypeName);
        }

        [Fact]
        public void NativeTypeNameOfUserDefinedTypesNamesTheirSchemaAndAssembly()
        {
            // With XUserType 257 against the Nvarchar code, the name becomes "UDDT:
            // [schema].[name] FROM " followed by the built-in name with its length, here
            // Nvarchar(20).
            MSSQLColumn alias = column(MSSQLDataType.Nvarchar, 20);
            alias.XUserType = 257;
            alias.XUserTypeSchema = "dbo";
            alias.XUserTypeName = "Phone";
            Assert.Equal("UDDT: [dbo].[Phone] FROM Nvarchar(20)", alias.NativeTypeName);

            // For a CLR type, the assembly name is written straight before the base name with no
            // separator: Geo.Point and CLR give Geo.PointCLR.
            MSSQLColumn clr = column(MSSQLDataType.CLR);
            clr.XUserType = 258;
            clr.XUserTypeSchema = "geo";
            clr.XUserTypeName = "Point";
            clr.XUserTypeAssembly = "Geo.Point";
            Assert.Equal("UDDT: [geo].[Point] FROM Geo.PointCLR", clr.NativeTypeName);
        }

        [Fact]
        public void TextAndNtextHaveTheLargestLength()
        {
            // The Length getter reports int.MaxValue for Text and Ntext whatever was stored. Image
            // keeps the stored 16.
            Assert.Equal(int.MaxValue, column(MSSQLDataType.Text, 16).Length);
            Assert.Equal(int.MaxValue, column(MSSQLDataType.Ntext, 16).Length);
            Assert.Equal(16, column(MSSQLDataType.Image, 16).Length);
        }

        /// <summary>
        /// The groups are fixed as listed here, including Uniqueidentifier to XMLType, Bit to
        /// Binary, and Timestamp and Sql_variant to BLOB. Any change to the mapping must update
        /// these cases.
        /// </summary>
        [Theory]
        [InlineData(MSSQLDataType.Tinyint, CommonDatatype.Int)]
        [InlineData(MSSQLDataType.Bigint, CommonDatatype.Int)]
        [InlineData(MSSQLDataType.Nchar, CommonDatatype.String)]
        [InlineData(MSSQLDataType.Xml, CommonDatatype.String)]
        [InlineData(MSSQLDataType.CLR, CommonDatatype.String)]
        [InlineData(MSSQLDataType.Uniqueidentifier, CommonDatatype.XMLType)]
        [InlineData(MSSQLDataType.Real, CommonDatatype.Float)]
        [InlineData(MSSQLDataType.Smallmoney, CommonDatatype.Decimal)]
        [InlineData(MSSQLDataType.DateTime2, CommonDatatype.DateTime)]
        [InlineData(MSSQLDataType.Smalldatetime, CommonDatatype.DateTime)]
        [InlineData(MSSQLDataType.Datetimeoffset, CommonDatatype.DateTimeOffset)]
        [InlineData(MSSQLDataType.Date, CommonDatatype.Date)]
        [InlineData(MSSQLDataType.Time, CommonDatatype.Time)]
        [InlineData(MSSQLDataType.Bit, CommonDatatype.Binary)]
        [InlineData(MSSQLDataType.Timestamp, CommonDatatype.BLOB)]
        [InlineData(MSSQLDataType.Sql_variant, CommonDatatype.BLOB)]
        public void GetCompatibleTypeGroupsTheServerTypes(MSSQLDataType type, CommonDatatype expected)
        {
            Assert.Equal(expected, column(type).GetCompatibleType());
        }

        /// <summary>
        /// The four flags are independent of one another. Ntext is both blob and key-usable,
        /// Uniqueidentifier is both GUID and key-usable, and Xml is none of them. Varbinary counts
        /// as blob even at the helper's length of 0.
        /// </summary>
        [Theory]
        [InlineData(MSSQLDataType.Image, true, false, false, false)]
        [InlineData(MSSQLDataType.Varbinary, true, false, false, false)]
        [InlineData(MSSQLDataType.Ntext, true, false, false, true)]
        [InlineData(MSSQLDataType.Timestamp, false, true, false, false)]
        [InlineData(MSSQLDataType.Uniqueidentifier, false, false, true, true)]
        [InlineData(MSSQLDataType.Xml, false, false, false, false)]
        [InlineData(MSSQLDataType.Nvarchar, false, false, false, true)]
        public void BlobTimestampGuidAndKeyRules(MSSQLDataType type, bool blob, bool timestamp, bool guid, bool key)
        {
            MSSQLColumn c = column(type);
            Assert.Equal(blob, c.IsTypeBlob());
            Assert.Equal(timestamp, c.IsTypeTimestamp());
            Assert.Equal(guid, c.IsTypeGUID());
            Assert.Equal(key, c.CanUseAsKeyColumn());
        }
    }
}
