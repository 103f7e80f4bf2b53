// Stand-in for SQL Server, for the tests only: speaks enough of TDS 7.4 (prelogin with TLS, SQL
// login, SQL batches, RPC calls, transactions) and of SSRP (UDP 1434) for Microsoft.Data.SqlClient,
// and hands the SQL to SqlEngine on SQLite. Not a SQL Server.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    const int PacketSize = 4096;

    readonly string folder;
    readonly string user;
    readonly string password;
    readonly Dictionary<string, string> databases = new(StringComparer.OrdinalIgnoreCase);
    readonly X509Certificate2 certificate = CreateCertificate();
    TcpListener listener;
    UdpClient browser;

    public TdsServer(string folder, string user, string password)
    {
        this.folder = folder;
        this.user = user;
        this.password = password;
        Directory.CreateDirectory(folder);
        AddDatabase("master", "");
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public string InstanceName { get; private set; }

    IEnumerable<string> DatabaseNames => new[] { "master", "tempdb", "model", "msdb" }.Concat(databases.Keys.Where(name => name != "master"));

    public void AddDatabase(string name, string script)
    {
        var file = Path.Combine(folder, name + ".db");
        File.Delete(file);
        databases[name] = file;
        SqlEngine.CreateDatabase(file, script, DatabaseNames);
    }

    /// <summary>Listens on 127.0.0.1; with an instance name, also answers SSRP on UDP 127.0.0.1:1434.</summary>
    public void Start(int port = 0, string instanceName = null)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(AcceptLoop);
        InstanceName = instanceName;
        if (instanceName != null)
        {
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            _ = Task.Run(BrowserLoop);
        }
    }

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                using (client)
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or AuthenticationException)
                    {
                    }
                }
            });
        }
    }

    async Task BrowserLoop()
    {
        while (true)
        {
            UdpReceiveResult request;
            try
            {
                request = await browser.ReceiveAsync();
            }
            catch (Exception)
            {
                return;
            }
            var name = Encoding.ASCII.GetString(request.Buffer, 1, request.Buffer.Length - 1).TrimEnd('\0');
            if (request.Buffer[0] == 0x03 || request.Buffer[0] == 0x04 && name.Equals(InstanceName, StringComparison.OrdinalIgnoreCase))
            {
                var text = Encoding.ASCII.GetBytes($"ServerName;localhost;InstanceName;{InstanceName};IsClustered;No;Version;16.0.1000.6;tcp;{Port};;");
                var reply = new byte[3 + text.Length];
                reply[0] = 0x05;
                BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(1), (ushort)text.Length);
                text.CopyTo(reply, 3);
                await browser.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
        }
    }

    #region Session

    void Serve(NetworkStream network)
    {
        Stream stream = network;
        var (type, _, payload) = ReadMessage(stream);
        if (type != 0x12)
            return;
        // Any client value other than 0x02 (not supported), including 0x00 (off), gets 0x01 back,
        // and TLS then stays on for the whole session. SQL Server answers off to an off request
        // and encrypts only the login packet.
        var encrypt = PreloginOption(payload, 0x01) is byte[] option && option.Length > 0 && option[0] != 0x02;
        WriteMessage(stream, PreloginResponse(encrypt));
        if (encrypt)
        {
            var wrapper = new PreloginStream(network);
            var ssl = new SslStream(wrapper);
            ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            wrapper.Handshaking = false;
            stream = ssl;
        }

        (type, _, payload) = ReadMessage(stream);
        if (type != 0x10)
            return;
        using var engine = Login(stream, payload);
        if (engine == null)
            return;

        while (true)
        {
            (type, var status, payload) = ReadMessage(stream);
            // Both reset-connection flags only roll back and turn NOCOUNT off here, and the
            // skip-transaction flag rolls back too. SQL Server also resets the rest of the session
            // state and keeps the transaction for that flag.
            if ((status & 0x18) != 0)
            {
                engine.Rollback();
                engine.NoCount = false;
            }
            var tokens = new TokenWriter();
            try
            {
                switch (type)
                {
                    case 0x01:
                        Batch(engine, Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), tokens);
                        break;
                    case 0x03:
                        Rpc(engine, payload, tokens);
                        break;
                    case 0x0E:
                        Transaction(engine, payload, tokens);
                        break;
                    case 0x06:
                        // An attention is acknowledged at once with DONE_ATTN. Each request runs
                        // to its end before the next is read, so nothing is cancelled, whereas SQL
                        // Server stops the running request first.
                        tokens.Done(0xFD, 0x20, 0, 0);
                        break;
                    default:
                        return;
                }
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // Results already written for earlier statements are dropped, and any failure that
                // is not a SqlServerError gets number 50000 and severity 16. SQL Server sends the
                // earlier results and the error's own number and severity.
                tokens = new TokenWriter();
                tokens.Error((ex as SqlServerError)?.Number ?? 50000, ex.Message, 16);
                tokens.Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
            WriteMessage(stream, tokens.ToArray());
        }
    }

    SqlEngine Login(Stream stream, byte[] login)
    {
        string Field(int offset)
        {
            var start = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offset + 2));
            return Encoding.Unicode.GetString(login, start, length * 2);
        }

        var userName = Field(40);
        var passwordStart = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
        var passwordBytes = login.AsSpan(passwordStart, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray();
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = passwordBytes[i] ^ 0xA5;
            passwordBytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        var database = Field(68);
        // An empty database name falls back to master, not to the login's default database as in
        // SQL Server.
        if (database.Length == 0)
            database = "master";

        var tokens = new TokenWriter();
        if (userName != user || Encoding.Unicode.GetString(passwordBytes) != password)
        {
            tokens.Error(18456, $"Login failed for user '{userName}'.", 14);
            tokens.Done(0xFD, 0x02, 0, 0);
            WriteMessage(stream, tokens.ToArray());
            return null;
        }
        if (!databases.TryGetValue(database, out var file))
        {
            tokens.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
            tokens.Done(0xFD, 0x02, 0, 0);
            WriteMessage(stream, tokens.ToArray());
            return null;
        }

        var engine = new SqlEngine(file, DatabaseNames);
        tokens.EnvChange(1, database, "master");
        tokens.EnvChange(7, TypeInfo.DefaultCollation, Array.Empty<byte>());
        // The packet size is fixed at 4096 and the size the client asks for in the login is
        // ignored, unlike SQL Server, which grants it.
        tokens.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        tokens.LoginAck();
        tokens.Done(0xFD, 0, 0, 0);
        WriteMessage(stream, tokens.ToArray());
        return engine;
    }

    static void Batch(SqlEngine engine, string sql, TokenWriter tokens)
    {
        foreach (var result in engine.ExecuteBatch(sql, new Dictionary<string, object>()))
            tokens.Result(result, 0xFD, engine.NoCount);
        tokens.Done(0xFD, 0, 0, 0);
    }

    static void Rpc(SqlEngine engine, byte[] payload, TokenWriter tokens)
    {
        var reader = new BinaryReader(new MemoryStream(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)));
        var nameLength = reader.ReadUInt16();
        // Only the procedure id of sp_executesql is taken; other well-known ids such as
        // sp_prepexec raise error 2812 here, though SQL Server runs them.
        var name = nameLength == 0xFFFF ? reader.ReadUInt16() switch { 10 => "sp_executesql", var id => throw new SqlServerError(2812, $"Procedure {id} is not supported.") }
            : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
        reader.ReadUInt16();
        var parameters = new List<(string Name, byte Status, TypeInfo Type, object Value)>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var parameterName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            var status = reader.ReadByte();
            var type = TypeInfo.Read(reader);
            parameters.Add((parameterName, status, type, type.ReadValue(reader)));
        }

        var outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parameters.Where(p => (p.Status & 0x01) != 0))
            outputs[parameter.Name] = parameter.Value;
        List<StatementResult> results;
        if (name == "sp_executesql")
        {
            var arguments = parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            results = engine.ExecuteBatch((string)parameters[0].Value, arguments);
        }
        else
        {
            results = engine.ExecuteProcedure(name, parameters.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase), outputs);
        }

        foreach (var result in results)
            tokens.Result(result, 0xFF, engine.NoCount);
        // The return status is always 0, not the value the procedure returns as in SQL Server.
        tokens.ReturnStatus(0);
        for (var i = 0; i < parameters.Count; i++)
        {
            if ((parameters[i].Status & 0x01) != 0)
                tokens.ReturnValue((ushort)i, parameters[i].Name, parameters[i].Type, outputs[parameters[i].Name]);
        }
        tokens.Done(0xFE, 0, 0, 0);
    }

    static void Transaction(SqlEngine engine, byte[] payload, TokenWriter tokens)
    {
        var request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(HeadersLength(payload)));
        // Every transaction gets the same descriptor. Requests other than begin, commit and
        // rollback, such as a savepoint, get a bare DONE and do nothing.
        var descriptor = BitConverter.GetBytes(1L);
        switch (request)
        {
            case 5:
                engine.Begin();
                tokens.EnvChange(8, descriptor, Array.Empty<byte>());
                break;
            case 7:
                engine.Commit();
                tokens.EnvChange(9, Array.Empty<byte>(), descriptor);
                break;
            case 8:
                engine.Rollback();
                tokens.EnvChange(10, Array.Empty<byte>(), descriptor);
                break;
        }
        tokens.Done(0xFD, 0, 0, 0);
    }

    #endregion

    #region Packets

    static int HeadersLength(byte[] payload) => payload.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(payload) : 0;

    static (byte Type, byte Status, byte[] Payload) ReadMessage(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, firstStatus = 0;
        for (var first = true; ; first = false)
        {
            stream.ReadExactly(header);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            var data = new byte[length];
            stream.ReadExactly(data);
            payload.Write(data);
            if (first)
            {
                type = header[0];
                firstStatus = header[1];
            }
            if ((header[1] & 0x01) != 0)
                return (type, firstStatus, payload.ToArray());
        }
    }

    static void WriteMessage(Stream stream, byte[] payload, byte type = 0x04)
    {
        var packetId = 1;
        for (var offset = 0; offset < payload.Length || offset == 0; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
            // Bytes 4 and 5, the session id, stay zero, where SQL Server puts the session's SPID.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = (byte)packetId++;
            Array.Copy(payload, offset, packet, 8, length);
            stream.Write(packet);
            if (payload.Length == 0)
                break;
        }
        stream.Flush();
    }

    static byte[] PreloginOption(byte[] payload, byte token)
    {
        for (var i = 0; i < payload.Length && payload[i] != 0xFF; i += 5)
        {
            if (payload[i] == token)
                return payload.AsSpan(BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 1)), BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 3))).ToArray();
        }
        return null;
    }

    static byte[] PreloginResponse(bool encrypt)
    {
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
            (0x01, new[] { encrypt ? (byte)0x01 : (byte)0x02 }),
            (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()),
            (0x04, new byte[] { 0 })
        };
        var response = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            response.WriteByte(token);
            response.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length });
            offset += data.Length;
        }
        response.WriteByte(0xFF);
        foreach (var (_, data) in options)
            response.Write(data);
        return response.ToArray();
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Carries the TLS handshake inside TDS prelogin packets, then gets out of the way.</summary>
    sealed class PreloginStream : Stream
    {
        readonly Stream inner;
        byte[] buffer = Array.Empty<byte>();
        int position;

        public PreloginStream(Stream inner) => this.inner = inner;

        public bool Handshaking { get; set; } = true;

        public override int Read(byte[] target, int offset, int count)
        {
            if (!Handshaking)
                return inner.Read(target, offset, count);
            if (position == buffer.Length)
            {
                (_, _, buffer) = ReadMessage(inner);
                position = 0;
            }
            var read = Math.Min(count, buffer.Length - position);
            Array.Copy(buffer, position, target, offset, read);
            position += read;
            return read;
        }

        public override void Write(byte[] source, int offset, int count)
        {
            if (Handshaking)
                WriteMessage(inner, source.AsSpan(offset, count).ToArray(), 0x12);
            else
                inner.Write(source, offset, count);
        }

        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    #endregion

    public void Dispose()
    {
        listener?.Stop();
        browser?.Dispose();
    }
}
