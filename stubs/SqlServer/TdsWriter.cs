// A stand-in for Microsoft SQL Server: writes the TDS 7.4 tokens of the server's answers.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Builds the body of one tabular-result message.
    /// </summary>
    public class TdsWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private MemoryStream m_stream = new MemoryStream();

        public byte[] ToArray()
        {
            return m_stream.ToArray();
        }

        private void bytes(params byte[] data)
        {
            m_stream.Write(data, 0, data.Length);
        }

        private void uint16(int value)
        {
            bytes((byte)value, (byte)(value >> 8));
        }

        private void int32(int value)
        {
            bytes(BitConverter.GetBytes(value));
        }

        private void bVarChar(string text)
        {
            bytes((byte)text.Length);
            bytes(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Writes a token whose body follows its two-byte length.
        /// </summary>
        private void token(byte type, Action<TdsWriter> body)
        {
            TdsWriter inner = new TdsWriter();
            body(inner);
            byte[] data = inner.ToArray();
            bytes(type);
            uint16(data.Length);
            bytes(data);
        }

        public void DatabaseChange(string newName, string oldName)
        {
            token(0xE3, w => { w.bytes(1); w.bVarChar(newName); w.bVarChar(oldName); });
        }

        public void CollationChange()
        {
            // Always announces the one fixed collation above, even for a catalogue database marked
            // CaseSensitive, whereas SQL Server sends the database's own collation.
            token(0xE3, w => { w.bytes(7, (byte)Collation.Length); w.bytes(Collation); w.bytes(0); });
        }

        public void LoginAck(string version)
        {
            string[] parts = version.Split('.');
            int build = int.Parse(parts[2]);
            token(0xAD, w =>
            {
                w.bytes(1, 0x74, 0x00, 0x00, 0x04);
                w.bVarChar("Microsoft SQL Server");
                w.bytes(byte.Parse(parts[0]), byte.Parse(parts[1]), (byte)(build >> 8), (byte)build);
            });
        }

        public void Error(int number, string message)
        {
            token(0xAA, w =>
            {
                w.int32(number);
                w.bytes(1, (byte)(number == 18456 || number == 4060 ? 14 : 16));
                w.uint16(message.Length);
                w.bytes(Encoding.Unicode.GetBytes(message));
                // Every error carries the fixed server name STANDIN and line number 1, where SQL
                // Server gives its instance name and the line in the batch.
                w.bVarChar("STANDIN");
                w.bVarChar(string.Empty);
                w.int32(1);
            });
        }

        /// <param name="status">0 done, 0x02 error, 0x10 with a row count, 0x20 attention acknowledged.</param>
        public void Done(int status, long rowCount)
        {
            bytes(0xFD);
            uint16(status);
            uint16(0xC1);
            bytes(BitConverter.GetBytes(rowCount));
        }

        /// <summary>
        /// Writes the column metadata and the rows of a result set.
        /// </summary>
        public void Rows(Result result)
        {
            bytes(0x81);
            uint16(result.Names.Count);
            for (int i = 0; i < result.Names.Count; i++)
            {
                int32(0);
                uint16(1);
                switch (result.Kinds[i])
                {
                    case ColumnKind.NVarChar:
                        bytes(0xE7);
                        // Every text column is declared with the same maximum length and
                        // collation, whatever the catalogue's column type, unlike SQL Server,
                        // which describes each column as it is defined.
                        uint16(8000);
                        bytes(Collation);
                        break;
                    case ColumnKind.TinyInt:
                        bytes(0x26, 1);
                        break;
                    case ColumnKind.Int:
                        bytes(0x26, 4);
                        break;
                    case ColumnKind.Bit:
                        bytes(0x68, 1);
                        break;
                    case ColumnKind.DateTime:
                        bytes(0x6F, 8);
                        break;
                }
                bVarChar(result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                bytes(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    value(result.Kinds[i], row[i]);
                }
            }
        }

        private void value(ColumnKind kind, object data)
        {
            if (data == null)
            {
                if (kind == ColumnKind.NVarChar)
                {
                    uint16(0xFFFF);
                }
                else
                {
                    bytes(0);
                }
                return;
            }
            switch (kind)
            {
                case ColumnKind.NVarChar:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(data));
                    uint16(text.Length);
                    bytes(text);
                    break;
                case ColumnKind.TinyInt:
                    bytes(1, Convert.ToByte(data));
                    break;
                case ColumnKind.Int:
                    bytes(4);
                    int32(Convert.ToInt32(data));
                    break;
                case ColumnKind.Bit:
                    bytes(1, (byte)(Convert.ToBoolean(data) ? 1 : 0));
                    break;
                case ColumnKind.DateTime:
                    DateTime time = (DateTime)data;
                    bytes(8);
                    int32((time.Date - new DateTime(1900, 1, 1)).Days);
                    int32((int)(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
            }
        }
    }
}
