// Stand-in for the central SQL Server: just enough of TDS 7.4 for SqlClient's pre-login (no
// encryption), login and RPC calls of stored procedures with int, datetime and character
// parameters. Anything else is answered with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace TextServer
{
    public class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        private const int PacketSize = 4096;
        /// <summary>
        /// Latin1_General_CI_AS: LCID 0x0409 with its comparison flags, sort id 0x34.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private TcpClient client;
        private NetworkStream stream;

        public TdsSession(TcpClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                // The client closing the connection ends the loop with EndOfStreamException.
                while (true)
                {
                    byte type;
                    byte[] message = this.ReadMessage(out type);
                    // Only pre-login, login and RPC messages are handled. SQL batches and
                    // attention messages get the error token, whereas SQL Server runs a batch and
                    // acknowledges an attention with a DONE token.
                    if (type == PreLogin)
                        this.Send(PreLoginAnswer());
                    else if (type == Login7)
                        this.Send(LoginAnswer());
                    else if (type == Rpc)
                        this.Send(RpcAnswer(message));
                    else
                        this.Send(ErrorAnswer("The text server stand-in answers only stored procedure calls."));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                this.client.Close();
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                this.stream.ReadExactly(header);
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                this.stream.ReadExactly(data);
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Replies are cut into packets of at most 4096 bytes whatever packet size the
                // client asked for at login, unlike SQL Server, which answers with the negotiated
                // size.
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[8 + length];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((8 + length) >> 8);
                packet[3] = (byte)(8 + length);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                this.stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        /// <summary>
        /// Options VERSION, ENCRYPTION (not supported), INSTOPT (instance matches) and MARS (off).
        /// </summary>
        private static byte[] PreLoginAnswer()
        {
            byte[][] values = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            MemoryStream answer = new MemoryStream();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                answer.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length }, 0, 5);
                offset += values[i].Length;
            }
            answer.WriteByte(0xFF);
            foreach (byte[] value in values)
                answer.Write(value, 0, value.Length);
            return answer.ToArray();
        }

        /// <summary>
        /// Accepts every login: ENVCHANGE with the server's collation, which SqlClient gives its
        /// character parameters, LOGINACK for TDS 7.4, then DONE.
        /// </summary>
        private static byte[] LoginAnswer()
        {
            TokenWriter w = new TokenWriter();
            // Only the collation change is reported. SQL Server's login answer also carries
            // ENVCHANGE tokens for the database, the language and the packet size.
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            byte[] name = Encoding.Unicode.GetBytes("TextServer");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)0x01);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            w.Done(0xFD, 0x0000, 0);
            return w.ToArray();
        }

        private static byte[] ErrorAnswer(string text)
        {
            TokenWriter w = new TokenWriter();
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = Encoding.Unicode.GetBytes(Program.InstanceName);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            // Every error is number 50000, state 1 and severity 16, whereas SQL Server gives each
            // error its own number, such as 2812 for a stored procedure that does not exist.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(0);
            w.Done(0xFD, 0x0002, 0);
            return w.ToArray();
        }

        /// <summary>
        /// Reads the procedure name and its parameters, runs it, and answers COLMETADATA, one ROW a
        /// row and DONEPROC.
        /// </summary>
        private static byte[] RpcAnswer(byte[] message)
        {
            ResultSet result;
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                r.BaseStream.Position = r.ReadUInt32();
                ushort nameLength = r.ReadUInt16();
                if (nameLength == 0xFFFF)
                    throw new NotSupportedException("Procedure ids are not served.");
                string procedure = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
                r.ReadUInt16();
                Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    parameters[name] = ReadValue(r);
                }
                result = Program.Execute(procedure, parameters);
            }
            catch (Exception e)
            {
                return ErrorAnswer(e.Message);
            }

            TokenWriter w = new TokenWriter();
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Length);
            for (int i = 0; i < result.Columns.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                // A column is int when its first value is; the type of an empty result's column is
                // never read.
                if (result.Rows.Count > 0 && result.Rows[0][i] is int)
                {
                    w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    // Every column that is not int is described as nvarchar of 8000 bytes, not as
                    // the type the procedure declares.
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                }
                w.Write((byte)result.Columns[i].Length);
                w.Write(Encoding.Unicode.GetBytes(result.Columns[i]));
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                foreach (object value in row)
                {
                    if (value is int)
                    {
                        w.Write((byte)4);
                        w.Write((int)value);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes((string)value);
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            // No RETURNSTATUS token precedes DONEPROC, unlike SQL Server, which reports the
            // procedure's return value there.
            w.Done(0xFE, 0x0010, result.Rows.Count);
            return w.ToArray();
        }

        /// <summary>
        /// Reads TYPE_INFO and the value of an int, datetime or character parameter; null for NULL.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (int)r.ReadByte();
                        case 2: return (int)r.ReadInt16();
                        case 4: return r.ReadInt32();
                        // A bigint parameter outside the int range throws OverflowException, which
                        // RpcAnswer turns into an error answer, whereas SQL Server accepts such a
                        // value.
                        default: return checked((int)r.ReadInt64());
                    }
                case 0x6F:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 4: return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                        default: return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                    }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = r.ReadUInt16();
                        return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    MemoryStream plp = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                        plp.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return encoding.GetString(plp.ToArray());
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
            }
        }

        private class TokenWriter : BinaryWriter
        {
            public TokenWriter() : base(new MemoryStream())
            {
            }

            /// <summary>
            /// DONE (0xFD) or DONEPROC (0xFE) with its status and row count.
            /// </summary>
            public void Done(byte token, ushort status, long rows)
            {
                this.Write(token);
                this.Write(status);
                this.Write((ushort)0);
                this.Write(rows);
            }

            public byte[] ToArray()
            {
                return ((MemoryStream)this.BaseStream).ToArray();
            }
        }
    }
}
