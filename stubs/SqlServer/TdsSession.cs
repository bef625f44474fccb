// A stand-in for Microsoft SQL Server: one client's TDS 7.4 session, in clear text.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads a client's messages and sends the answers: pre-login, login, SQL batches, attention.
    /// </summary>
    public class TdsSession
    {
        /// <summary>
        /// The packet size is fixed for every session. The size a client asks for in LOGIN7 is
        /// ignored and no packet-size change is announced, whereas SQL Server negotiates the size
        /// at login.
        /// </summary>
        private const int PacketSize = 4096;
        private StandInServer m_server;
        private TcpClient m_client;
        private Stream m_stream;
        private StatementAnswers m_answers;

        public TdsSession(StandInServer server, TcpClient client)
        {
            m_server = server;
            m_client = client;
            m_stream = client.GetStream();
            m_answers = new StatementAnswers(server);
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = readMessage(out type)) != null)
                {
                    TdsWriter answer = new TdsWriter();
                    switch (type)
                    {
                        case 0x12:
                            send(preLogin());
                            continue;
                        case 0x10:
                            login(message, answer);
                            break;
                        case 0x01:
                            int headers = BitConverter.ToInt32(message, 0);
                            write(answer, m_answers.Answer(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                            break;
                        case 0x06:
                            answer.Done(0x20, 0);
                            break;
                        // Any other message type, including an RPC request, gets error 50000,
                        // whereas SQL Server runs RPC calls. SqlClient commands with parameters
                        // are sent as RPC, so they fail here.
                        default:
                            answer.Error(50000, "The SQL Server stand-in does not take TDS messages of type " + type);
                            answer.Done(0x02, 0);
                            break;
                    }
                    send(answer.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                m_client.Close();
            }
        }

        private static void write(TdsWriter answer, Result result)
        {
            if (result.ErrorMessage != null)
            {
                answer.Error(result.ErrorNumber, result.ErrorMessage);
                answer.Done(0x02, 0);
            }
            else if (result.NewDatabase != null)
            {
                answer.DatabaseChange(result.NewDatabase, string.Empty);
                answer.Done(0, 0);
            }
            else if (result.Names.Count > 0)
            {
                answer.Rows(result);
                answer.Done(0x10, result.Rows.Count);
            }
            else
            {
                answer.Done(0, 0);
            }
        }

        /// <summary>
        /// Answers the pre-login: version, no encryption, no MARS.
        /// </summary>
        private static byte[] preLogin()
        {
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                data.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            data.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                data.Write(option, 0, option.Length);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Checks the LOGIN7 message's login, password and initial database; the client closes a failed session.
        /// </summary>
        private void login(byte[] message, TdsWriter answer)
        {
            string user = field(message, 40, false);
            string password = field(message, 44, true);
            string database = field(message, 68, false);
            // Only the SQL login name and password are checked. The stub has no Windows
            // authentication, which SQL Server also offers.
            if (!m_server.Catalogue.Logins.Exists(l => string.Equals(l.Name, user, StringComparison.OrdinalIgnoreCase) && l.Password == password))
            {
                answer.Error(18456, "Login failed for user '" + user + "'.");
                answer.Done(0x02, 0);
                return;
            }
            database = database.Length == 0 ? "master" : database;
            Catalogue.Db db = m_answers.FindDatabase(database);
            if (db == null || !db.HasAccess)
            {
                answer.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                answer.Done(0x02, 0);
                return;
            }
            m_answers.Database = db;
            answer.DatabaseChange(db.Name, "master");
            answer.CollationChange();
            answer.LoginAck(m_server.Catalogue.Version);
            answer.Done(0, 0);
        }

        /// <summary>
        /// Reads a text field of LOGIN7 by its offset and length; a password is unscrambled.
        /// </summary>
        private static string field(byte[] message, int position, bool password)
        {
            int offset = BitConverter.ToUInt16(message, position);
            int length = BitConverter.ToUInt16(message, position + 2) * 2;
            byte[] data = new byte[length];
            Array.Copy(message, offset, data, 0, length);
            if (password)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    int b = data[i] ^ 0xA5;
                    data[i] = (byte)(((b >> 4) | (b << 4)) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(data);
        }

        /// <summary>
        /// Reads the packets of one message, up to the one marked last; null when the client has gone.
        /// </summary>
        private byte[] readMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!readFully(header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!readFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool readFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = m_stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular-result message in packets of at most 4096 bytes.
        /// </summary>
        private void send(byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Header bytes 4 and 5 stay zero here, where SQL Server puts the session's process
                // id.
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                m_stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            m_stream.Flush();
        }
    }
}
