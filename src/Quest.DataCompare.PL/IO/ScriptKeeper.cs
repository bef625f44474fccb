using System.IO;
using System.Text;

namespace Quest.DataCompare.PL.IO
{
    /// <summary>
    /// Writes a synchronization script.
    /// </summary>
    public class ScriptKeeper
    {
        private TextWriter m_writer;

        public ScriptKeeper(TextWriter writer)
        {
            m_writer = writer;
        }

        public void Write(string text)
        {
            m_writer.Write(text);
        }

        /// <summary>
        /// Writes the bytes as hexadecimal digits, two a byte.
        /// </summary>
        public void Write(byte[] data)
        {
            StringBuilder builder = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                builder.Append(b.ToString("X2"));
            }
            m_writer.Write(builder.ToString());
        }
    }
}
