// SqlServerStandIn: a plain stand-in for SQL Server, which cannot run on these machines.
// It speaks just enough TDS on a loopback port for System.Data.SqlClient to log in (no
// encryption) and send SQL batches and RPCs (procedures by name, sp_executesql for text with
// parameters). It prints each request with its parameters and answers from the replies that
// whoever runs it gives (see Replies.cs); anything unmatched gets an empty, successful answer.
// It holds no logic of the project and no schema.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvraNix.Stubs
{
    public class StandInRequest
    {
        /// <summary>
        /// Batch text, procedure name, or the statement of sp_executesql.
        /// </summary>
        public string Text { get; set; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public override string ToString()
        {
            return Text + string.Concat(Parameters.Select(p => $"{Environment.NewLine}    {p.Key} = {p.Value ?? "NULL"}"));
        }
    }

    public class SqlServerStandIn : IDisposable
    {
        private const byte PacketResponse = 0x04, PacketBatch = 0x01, PacketRpc = 0x03, PacketAttention = 0x06,
            PacketLogin = 0x10, PacketPreLogin = 0x12;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int MaxPacket = 4096;

        private readonly TcpListener _listener;
        private readonly List<StandInRequest> _requests = new List<StandInRequest>();

        public int Port { get; }
        public Replies Replies { get; } = new Replies();

        public SqlServerStandIn(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public List<StandInRequest> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        public void ClearRequests()
        {
            lock (_requests) _requests.Clear();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] payload;
                    while (ReadMessage(stream, out type, out payload))
                    {
                        switch (type)
                        {
                            case PacketPreLogin: Send(stream, PreLoginResponse()); break;
                            // Any login is accepted: the credentials are never read, and the
                            // database named in the login is sent back as current without a check,
                            // where SQL Server verifies both and refuses a failed login.
                            case PacketLogin: Send(stream, LoginResponse(payload)); break;
                            case PacketBatch: Send(stream, Answer(ReadBatch(payload), false)); break;
                            case PacketRpc: Send(stream, Answer(ReadRpc(payload), true)); break;
                            // SQL Server cancels the running request on an attention; here each
                            // request is answered in full as it arrives, so only the
                            // acknowledgement goes back.
                            case PacketAttention: Send(stream, Tokens(w => Done(w, TokenDone, DoneAttention, 0, 0))); break;
                            default: throw new NotSupportedException($"TDS packet type 0x{type:X2}");
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is NotSupportedException)
                {
                    Console.WriteLine($"SqlServerStandIn: connection closed: {ex.Message}");
                }
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    throw new IOException("message cut short");
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += MaxPacket - 8)
            {
                int size = Math.Min(MaxPacket - 8, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = PacketResponse;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
            }
        }

        private static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, each as
            // token, offset and length (big-endian), then their data.
            byte[] data = { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0 };
            int[] lengths = { 6, 1, 1, 4, 1 };
            var result = new List<byte>();
            int offset = lengths.Length * 5 + 1;
            for (int i = 0; i < lengths.Length; offset += lengths[i], i++)
                result.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)lengths[i] });
            result.Add(0xFF);
            result.AddRange(data);
            return result.ToArray();
        }

        private static byte[] LoginResponse(byte[] login)
        {
            // LOGIN7 keeps the offset and length of the database name at bytes 68 and 70.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            return Tokens(w =>
            {
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(TdsValues.Collation); t.Write((byte)0); });
                Token(w, 0xAD, t =>
                {
                    t.Write((byte)1);
                    t.Write(new byte[] { 0x74, 0, 0, 0x04 });
                    BVarChar(t, "SqlServerStandIn");
                    t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                });
                Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, MaxPacket.ToString()); BVarChar(t, MaxPacket.ToString()); });
                Done(w, TokenDone, 0, 0, 0);
            });
        }

        private static List<TdsField> ReadBatch(byte[] payload)
        {
            int headers = BitConverter.ToInt32(payload, 0);
            return new List<TdsField> { new TdsField { Value = Encoding.Unicode.GetString(payload, headers, payload.Length - headers) } };
        }

        /// <summary>
        /// The procedure name comes first, then the parameters; for sp_executesql the first two
        /// are the statement and the declaration of the others.
        /// </summary>
        private static List<TdsField> ReadRpc(byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload));
            reader.BaseStream.Position = reader.ReadInt32();
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF
                ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "unknown procedure id")
                : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();

            var parameters = new List<TdsField> { new TdsField { Value = procedure } };
            while (reader.BaseStream.Position < payload.Length)
                parameters.Add(TdsValues.ReadParameter(reader));
            if (procedure == "sp_executesql")
            {
                parameters.RemoveAt(2);
                parameters.RemoveAt(0);
            }
            return parameters;
        }

        private byte[] Answer(List<TdsField> request, bool isRpc)
        {
            var logged = new StandInRequest { Text = (string)request[0].Value };
            foreach (var parameter in request.Skip(1))
                logged.Parameters[parameter.Name] = parameter.Value;
            lock (_requests) _requests.Add(logged);
            Console.WriteLine(logged);

            // Nothing is executed: the answer depends only on which reply matches the text, so
            // parameters are logged but never change the result, unlike SQL Server.
            Reply reply = Replies.Match(logged.Text);
            bool error = reply?.ErrorNumber != null;
            long? count = error ? null : reply?.Columns != null ? reply.Rows.Count : reply?.Affected;
            ushort command = (ushort)(reply?.Columns != null ? 0xC1 : 0);
            return Tokens(w =>
            {
                if (error)
                    Error(w, reply.ErrorNumber.Value, reply.ErrorMessage);
                else if (reply?.Columns != null)
                    TdsValues.WriteResultSet(w, reply.Columns, reply.Rows);

                if (!isRpc)
                {
                    // A batch gets one done for all its statements, carrying the reply's count,
                    // where SQL Server sends one per statement; SqlClient therefore sees that
                    // count as the whole batch's total.
                    Done(w, TokenDone, (ushort)(error ? DoneError : count.HasValue ? DoneCount : 0), command, count ?? 0);
                    return;
                }
                if (count.HasValue)
                    Done(w, TokenDoneInProc, DoneCount | DoneMore, command, count.Value);
                foreach (var output in request.Skip(1).Where(p => p.IsOutput))
                {
                    string value = null;
                    reply?.Outputs.TryGetValue(output.Name, out value);
                    TdsValues.WriteReturnValue(w, output, value);
                }
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, TokenDoneProc, error ? DoneError : (ushort)0, 0, 0);
            });
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            Token(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "SqlServerStandIn");
                BVarChar(t, "");
                t.Write(1);
            });
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            write(new BinaryWriter(buffer));
            return buffer.ToArray();
        }

        /// <summary>
        /// A token whose body is preceded by its length.
        /// </summary>
        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            byte[] bytes = Tokens(body);
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        internal static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        public static void Main(string[] args)
        {
            var standIn = new SqlServerStandIn(int.Parse(args[0]));
            if (args.Length > 1)
                standIn.Replies.Add(File.ReadAllText(args[1]));
            Console.WriteLine($"SqlServerStandIn listening on 127.0.0.1:{standIn.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
