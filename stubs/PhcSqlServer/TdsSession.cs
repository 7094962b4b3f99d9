// Stand-in for Microsoft SQL Server (the PHC database) for local runs and tests; not part of the product.
// One client connection: PRELOGIN (+ TLS 1.2 inside PRELOGIN packets), LOGIN7, SQL batches, sp_executesql RPCs
// and ATTENTION. Results are read from SQLite and sent with SQL Server column types.
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Text;
using Microsoft.Data.Sqlite;

namespace PhcSqlServer;

internal sealed class TdsSession(PhcSqlServerHost host, TcpClient client)
{
    private const int PacketSize = 4096;
    // Latin1_General_CI_AS as SQL Server sends it: LCID 0x0409, CI/AS flags, sort id 52.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private Stream stream = client.GetStream();
    private byte packetId = 1;
    private PhcSqlLogin? login;

    public async Task RunAsync(CancellationToken ct)
    {
        using var _ = client;
        SqliteConnection? db = null;
        try
        {
            while (await ReadMessageAsync(ct) is { } message)
            {
                var (type, status, data) = message;
                switch (type)
                {
                    case 0x12 when login is null:
                        await PreLoginAsync(data, ct);
                        break;
                    case 0x10 when login is null:
                        db = await LoginAsync(data, ct);
                        if (db is null) return;
                        break;
                    case 0x01 when db is not null:
                        // ALL_HEADERS (its length first) precedes the statement text.
                        var at = BitConverter.ToInt32(data, 0);
                        await ExecuteAsync(db, Encoding.Unicode.GetString(data, at, data.Length - at), [], rpc: false, ResetRequested(status), ct);
                        break;
                    case 0x03 when db is not null:
                        await RpcAsync(db, data, ResetRequested(status), ct);
                        break;
                    case 0x06:
                        // A cancelled command: everything before this answer has been sent, so only the acknowledgement is left.
                        await SendAsync(Done(0xFD, 0x20, 0, 0), ct);
                        break;
                    default:
                        // Other request types, such as bulk load or transaction manager requests,
                        // get an error and the connection is closed here; SQL Server handles them.
                        await SendAsync(Error(50000, 16, $"Pedido TDS 0x{type:X2} não suportado por este substituto."), ct);
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or SocketException or AuthenticationException)
        {
            // The client went away or the host is stopping.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Sessão terminada por erro: {ex.Message}");
        }
        finally
        {
            db?.Dispose();
        }
    }

    private static bool ResetRequested(byte status) => (status & 0x18) != 0;

    private async Task<(byte Type, byte Status, byte[] Data)?> ReadMessageAsync(CancellationToken ct)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            var read = await stream.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false, ct);
            if (read == 0) return null;
            if (read < 8) throw new EndOfStreamException();
            var payload = new byte[((header[2] << 8) | header[3]) - 8];
            await stream.ReadExactlyAsync(payload, ct);
            body.Write(payload);
            if ((header[1] & 0x01) != 0) return (header[0], header[1], body.ToArray());
        }
    }

    private async Task SendAsync(byte[] data, CancellationToken ct, byte type = 0x04)
    {
        var offset = 0;
        do
        {
            var n = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[5] = 0x33;
            packet[6] = packetId++;
            data.AsSpan(offset, n).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet, ct);
            offset += n;
        }
        while (offset < data.Length);
        await stream.FlushAsync(ct);
    }

    private async Task PreLoginAsync(byte[] data, CancellationToken ct)
    {
        byte clientEncryption = 0;
        for (var i = 0; i < data.Length && data[i] != 0xFF; i += 5)
        {
            if (data[i] == 0x01) clientEncryption = data[(data[i + 1] << 8) | data[i + 2]];
        }

        // ON or REQ from the client means the whole connection runs on TLS; otherwise nothing is encrypted.
        var encrypt = (clientEncryption & 0x7F) is 0x01 or 0x03;
        byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [(byte)(encrypt ? 0x01 : 0x02)], [0], [], [0]];
        var reply = new MemoryStream();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            reply.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }

        reply.WriteByte(0xFF);
        foreach (var option in options) reply.Write(option);
        await SendAsync(reply.ToArray(), ct);

        if (encrypt)
        {
            var wrapper = new PreLoginTlsStream(stream);
            var tls = new SslStream(wrapper);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = host.Certificate,
                // TLS 1.3 sends records after the handshake that would still be wrapped in PRELOGIN packets.
                EnabledSslProtocols = SslProtocols.Tls12,
            }, ct);
            wrapper.HandshakeDone = true;
            stream = tls;
        }
    }

    private async Task<SqliteConnection?> LoginAsync(byte[] data, CancellationToken ct)
    {
        string Field(int at, bool password = false)
        {
            var offset = BitConverter.ToUInt16(data, at);
            var bytes = data.AsSpan(offset, BitConverter.ToUInt16(data, at + 2) * 2).ToArray();
            if (password)
            {
                for (var i = 0; i < bytes.Length; i++)
                {
                    var b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b << 4) | (b >> 4));
                }
            }

            return Encoding.Unicode.GetString(bytes);
        }

        var user = Field(40);
        var password = Field(44, password: true);
        var database = Field(68);
        var settings = host.Settings;
        var match = settings.Logins.FirstOrDefault(x =>
            string.Equals(x.User, user, StringComparison.OrdinalIgnoreCase) && x.Password == password);
        if (match is null)
        {
            Console.WriteLine($"Login recusado para '{user}'.");
            await SendAsync(Error(18456, 14, $"Login failed for user '{user}'."), ct);
            return null;
        }

        if (database.Length > 0 && !string.Equals(database, settings.Database, StringComparison.OrdinalIgnoreCase))
        {
            await SendAsync(Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."), ct);
            return null;
        }

        login = match;
        var db = new SqliteConnection(host.ConnectionString);
        db.Open();
        db.CreateFunction("HAS_PERMS_BY_NAME", (string? securable, string? securableClass, string? permission) =>
        {
            // Only this database is a known DATABASE securable; SQL Server answers NULL for unknown ones.
            if (string.Equals(securableClass, "DATABASE", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(securable, settings.Database, StringComparison.OrdinalIgnoreCase))
                return (long?)null;
            // Outside the DATABASE class, the answer comes from the login's list whatever the
            // securable is; SQL Server checks the permission on the securable named.
            return match.Permissions.Contains(permission?.Trim(), StringComparer.OrdinalIgnoreCase) ? 1L : 0L;
        });

        var w = new TokenWriter();
        w.EnvChange(1, w.Unicode(settings.Database), w.Unicode("master"));
        // Without the collation change SqlClient refuses every parameterised command.
        w.EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
        w.EnvChange(4, w.Unicode(PacketSize.ToString(CultureInfo.InvariantCulture)), w.Unicode(PacketSize.ToString(CultureInfo.InvariantCulture)));
        var ack = new TokenWriter();
        ack.Byte(0x01);
        ack.Raw([0x74, 0x00, 0x00, 0x04]);
        ack.Raw(ack.Unicode("PhcSqlServer"));
        ack.Raw([16, 0, 0x03, 0xE8]);
        w.Token(0xAD, ack.ToArray());
        w.Raw(Done(0xFD, 0, 0, 0));
        await SendAsync(w.ToArray(), ct);
        Console.WriteLine($"Sessão aberta para '{user}' na base de dados {settings.Database}.");
        return db;
    }

    private async Task RpcAsync(SqliteConnection db, byte[] data, bool reset, CancellationToken ct)
    {
        var r = new TdsReader(data, BitConverter.ToInt32(data, 0));
        var nameLength = r.UShort();
        var procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
        r.UShort();
        // Only sp_executesql is run. Any other procedure gets error 2812, where SQL Server would
        // run a procedure that exists.
        if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            await SendAsync(Error(2812, 16, $"Could not find stored procedure '{procedure}'."), ct);
            return;
        }

        var values = new List<(string Name, object? Value)>();
        while (!r.End)
        {
            var name = r.Unicode(r.Byte());
            r.Byte();
            values.Add((name, r.Value()));
        }

        // @stmt and @params come first; the rest are the statement's parameters.
        var sql = values.Count > 0 ? values[0].Value as string ?? string.Empty : string.Empty;
        await ExecuteAsync(db, sql, values.Skip(2).ToArray(), rpc: true, reset, ct);
    }

    private async Task ExecuteAsync(SqliteConnection db, string sql, (string Name, object? Value)[] parameters, bool rpc, bool reset, CancellationToken ct)
    {
        var w = new TokenWriter();
        // A reset is only acknowledged here, and the SQLite connection keeps its state; SQL Server
        // resets the session state.
        if (reset) w.EnvChange(18, [0], [0]);
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            long count;
            if (reader.FieldCount == 0)
            {
                count = Math.Max(0, reader.RecordsAffected);
            }
            else
            {
                var rows = new List<object?[]>();
                var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                while (reader.Read())
                {
                    var row = new object?[reader.FieldCount];
                    for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }

                var columns = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => TdsColumn.For(reader.GetName(i), declared[i], rows.Select(x => x[i])))
                    .ToArray();
                w.ColumnMetadata(columns, Collation);
                foreach (var row in rows) w.Row(columns, row);
                count = rows.Count;
            }

            if (rpc)
            {
                w.Raw(Done(0xFF, 0x10, 0xC1, count));
                w.Byte(0x79);
                w.Int(0);
                w.Raw(Done(0xFE, 0, 0xE0, 0));
            }
            else
            {
                w.Raw(Done(0xFD, 0x10, 0xC1, count));
            }
        }
        catch (Exception ex) when (ex is SqliteException or FormatException or InvalidCastException or OverflowException or InvalidOperationException)
        {
            Console.WriteLine($"Erro SQL: {ex.Message}");
            w.Raw(Error(50000, 16, ex.Message, rpc ? (byte)0xFE : (byte)0xFD));
        }

        await SendAsync(w.ToArray(), ct);
    }

    private static byte[] Done(byte token, ushort status, ushort command, long count)
    {
        var w = new TokenWriter();
        w.Byte(token);
        w.UShort(status);
        w.UShort(command);
        w.Long(count);
        return w.ToArray();
    }

    private static byte[] Error(int number, byte severity, string message, byte doneToken = 0xFD)
    {
        var e = new TokenWriter();
        e.Int(number);
        e.Byte(1);
        e.Byte(severity);
        e.UShort((ushort)message.Length);
        e.Raw(Encoding.Unicode.GetBytes(message));
        e.Raw(e.Unicode("PhcSqlServer"));
        e.Byte(0);
        e.Int(1);
        var w = new TokenWriter();
        w.Token(0xAA, e.ToArray());
        w.Raw(Done(doneToken, 0x02, 0, 0));
        return w.ToArray();
    }
}

internal enum TdsKind { Int4, Int8, Bit, Decimal, Float, DateTime, String }

internal sealed record TdsColumn(string Name, TdsKind Kind, byte Scale)
{
    /// <summary>Declared SQL Server type names pick the type; computed columns take it from their values.</summary>
    public static TdsColumn For(string name, string declared, IEnumerable<object?> values)
    {
        var kind = declared.ToUpperInvariant() switch
        {
            "INT" or "SMALLINT" or "TINYINT" => TdsKind.Int4,
            "BIGINT" => TdsKind.Int8,
            "BIT" => TdsKind.Bit,
            "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" => TdsKind.Decimal,
            "FLOAT" or "DOUBLE" => TdsKind.Float,
            "DATETIME" or "DATETIME2" or "SMALLDATETIME" or "DATE" => TdsKind.DateTime,
            "CHAR" or "VARCHAR" or "NCHAR" or "NVARCHAR" or "NTEXT" => TdsKind.String,
            _ => Infer(values),
        };
        // The scale is not visible through SQLite, so it is the largest one the values need.
        var scale = kind == TdsKind.Decimal
            ? values.Where(x => x is not null).Select(x => (byte)Math.Min(10, decimal.GetBits(Convert.ToDecimal(x, CultureInfo.InvariantCulture))[3] >> 16 & 0xFF)).DefaultIfEmpty((byte)0).Max()
            : (byte)0;
        return new TdsColumn(name.Length > 128 ? name[..128] : name, kind, scale);
    }

    private static TdsKind Infer(IEnumerable<object?> values)
    {
        var present = values.Where(x => x is not null).ToArray();
        if (present.Length > 0 && present.All(x => x is long)) return TdsKind.Int8;
        if (present.Length > 0 && present.All(x => x is long or double)) return TdsKind.Float;
        return TdsKind.String;
    }
}

internal sealed class TokenWriter
{
    private readonly MemoryStream buffer = new();

    public void Byte(byte value) => buffer.WriteByte(value);
    public void Raw(ReadOnlySpan<byte> bytes) => buffer.Write(bytes);
    public void UShort(ushort value) => Raw(BitConverter.GetBytes(value));
    public void Int(int value) => Raw(BitConverter.GetBytes(value));
    public void Long(long value) => Raw(BitConverter.GetBytes(value));
    public byte[] ToArray() => buffer.ToArray();

    /// <summary>B_VARCHAR: a character count byte then UTF-16.</summary>
    public byte[] Unicode(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];

    public void Token(byte token, byte[] body)
    {
        Byte(token);
        UShort((ushort)body.Length);
        Raw(body);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, [type, .. newValue, .. oldValue]);

    public void ColumnMetadata(TdsColumn[] columns, byte[] collation)
    {
        Byte(0x81);
        UShort((ushort)columns.Length);
        foreach (var column in columns)
        {
            Int(0);
            UShort(0x0001);
            switch (column.Kind)
            {
                case TdsKind.Int4: Raw([0x26, 4]); break;
                case TdsKind.Int8: Raw([0x26, 8]); break;
                case TdsKind.Bit: Raw([0x68, 1]); break;
                case TdsKind.Decimal: Raw([0x6A, 17, 38, column.Scale]); break;
                case TdsKind.Float: Raw([0x6D, 8]); break;
                case TdsKind.DateTime: Raw([0x6F, 8]); break;
                default: Byte(0xE7); UShort(8000); Raw(collation); break;
            }

            Raw(Unicode(column.Name));
        }
    }

    public void Row(TdsColumn[] columns, object?[] values)
    {
        Byte(0xD1);
        for (var i = 0; i < columns.Length; i++)
        {
            var value = values[i];
            var c = CultureInfo.InvariantCulture;
            if (value is null)
            {
                if (columns[i].Kind == TdsKind.String) UShort(0xFFFF);
                else Byte(0);
                continue;
            }

            switch (columns[i].Kind)
            {
                case TdsKind.Int4: Byte(4); Int(Convert.ToInt32(value, c)); break;
                case TdsKind.Int8: Byte(8); Long(Convert.ToInt64(value, c)); break;
                case TdsKind.Bit: Byte(1); Byte(Convert.ToBoolean(value, c) ? (byte)1 : (byte)0); break;
                case TdsKind.Float: Byte(8); Raw(BitConverter.GetBytes(Convert.ToDouble(value, c))); break;
                case TdsKind.Decimal:
                    var number = Math.Round(Convert.ToDecimal(value, c), columns[i].Scale, MidpointRounding.AwayFromZero);
                    var digits = new BigInteger(Math.Abs(number) * (decimal)Math.Pow(10, columns[i].Scale)).ToByteArray(isUnsigned: true);
                    Byte(17);
                    Byte(number < 0 ? (byte)0 : (byte)1);
                    Raw(digits);
                    Raw(new byte[16 - digits.Length]);
                    break;
                case TdsKind.DateTime:
                    var at = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, c)!, c);
                    Byte(8);
                    Int((at.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(at.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, c) ?? string.Empty);
                    UShort((ushort)text.Length);
                    Raw(text);
                    break;
            }
        }
    }
}

/// <summary>Reads RPC parameters as SqlClient sends them.</summary>
internal sealed class TdsReader(byte[] data, int position)
{
    public bool End => position >= data.Length || data[position] is 0x80 or 0xFF;

    public byte Byte() => data[position++];
    public ushort UShort() { var v = BitConverter.ToUInt16(data, position); position += 2; return v; }
    public int Int() { var v = BitConverter.ToInt32(data, position); position += 4; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, position, chars * 2); position += chars * 2; return s; }
    private byte[] Bytes(int n) { var b = data.AsSpan(position, n).ToArray(); position += n; return b; }

    public object? Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0xE7 or 0xEF or 0xA7 or 0xAF:
            {
                var max = UShort();
                Bytes(5);
                Encoding encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (max != 0xFFFF)
                {
                    var length = UShort();
                    return length == 0xFFFF ? null : encoding.GetString(Bytes(length));
                }

                // (max) values travel as chunks after the total length.
                if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue) return null;
                var all = new MemoryStream();
                for (var chunk = Int(); chunk > 0; chunk = Int()) all.Write(Bytes(chunk));
                return encoding.GetString(all.ToArray());
            }
            case 0x63 or 0x23:
            {
                Int();
                Bytes(5);
                var length = Int();
                return length < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Bytes(length));
            }
            case 0x26:
            {
                Byte();
                var length = Byte();
                var b = Bytes(length);
                return length switch { 0 => null, 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            }
            case 0x68:
            {
                Byte();
                return Byte() == 0 ? null : (long)Byte();
            }
            case 0x6A or 0x6C:
            {
                Byte();
                Byte();
                var scale = Byte();
                var length = Byte();
                if (length == 0) return null;
                var positive = Byte() == 1;
                var number = (decimal)new BigInteger(Bytes(length - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                // Decimal and money parameters arrive as double here, losing digits past double
                // precision; SQL Server keeps them exact.
                return (double)(positive ? number : -number);
            }
            case 0x6D:
            {
                Byte();
                var length = Byte();
                return length switch { 0 => null, 4 => (double)BitConverter.ToSingle(Bytes(4)), _ => BitConverter.ToDouble(Bytes(8)) };
            }
            default:
                throw new InvalidOperationException($"Tipo de parâmetro TDS 0x{type:X2} não suportado por este substituto.");
        }
    }
}

/// <summary>
/// Before the handshake ends, TLS records travel inside PRELOGIN (0x12) packets; afterwards the socket carries
/// TLS records directly.
/// </summary>
internal sealed class PreLoginTlsStream(Stream inner) : Stream
{
    private byte[] pending = [];
    private int pendingOffset;
    private byte packetId = 1;

    public bool HandshakeDone { get; set; }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (HandshakeDone) return await inner.ReadAsync(buffer, ct);
        if (pendingOffset == pending.Length)
        {
            var header = new byte[8];
            await inner.ReadExactlyAsync(header, ct);
            pending = new byte[((header[2] << 8) | header[3]) - 8];
            pendingOffset = 0;
            await inner.ReadExactlyAsync(pending, ct);
        }

        var n = Math.Min(buffer.Length, pending.Length - pendingOffset);
        pending.AsMemory(pendingOffset, n).CopyTo(buffer);
        pendingOffset += n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (HandshakeDone)
        {
            await inner.WriteAsync(buffer, ct);
            return;
        }

        for (var offset = 0; offset < buffer.Length;)
        {
            var n = Math.Min(4096 - 8, buffer.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = 0x12;
            packet[1] = (byte)(offset + n == buffer.Length ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = packetId++;
            buffer.Span.Slice(offset, n).CopyTo(packet.AsSpan(8));
            await inner.WriteAsync(packet, ct);
            offset += n;
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
