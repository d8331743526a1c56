// Stand-in for SQL Server (none runs here): speaks as much TDS 7.4 as Microsoft.Data.SqlClient needs,
// without TLS (PRELOGIN answers that encryption is not supported, so connection strings carry
// Encrypt=false). Any LOGIN7 is accepted. SQL batches and sp_executesql calls run against SQLite in
// memory, one database per Initial Catalog: the T-SQL that the project sends is turned into SQLite's
// here, and only what SQLite has no form for (DECLARE, SET @v, SELECT @v = ..., IF/ELSE, BEGIN/END)
// is done by this file. Constraints added by ALTER TABLE ... CONSTRAINT are taken, not enforced.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs.Hosts;

/// <summary>
/// Each accepted socket gets its own loop in Serve, which reads one TDS message, builds the whole
/// answer in memory and sends it split into packets of the size LOGIN7 asked for. LOGIN7 picks or
/// creates the SQLite connection for its catalog, so sessions on one catalog share one database and
/// take turns under a lock on it. A batch is cut into token lists by Bol and walked by Yurut for
/// BEGIN/END and IF/ELSE. Each plain statement is rewritten by Sqlite, run by Sorgu with every
/// variable bound by name, and answered as COLMETADATA, ROW and DONE tokens.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
    private const string TarihBicimi = "yyyy-MM-dd HH:mm:ss.fffffff";
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private static readonly Regex Parca = new(@"--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|\d+(?:\.\d+)?|[@#]?\w+|\S", RegexOptions.Singleline);
    private static readonly Regex Kimlik = new(@"\[?(?:big)?int\]?( NOT NULL)? IDENTITY \( \d+ , \d+ \)( NOT NULL)?(?: PRIMARY KEY)?", RegexOptions.IgnoreCase);
    private static readonly HashSet<string> Baslangic = ["SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "CREATE", "ALTER"];
    private readonly TcpListener listener;
    private readonly Dictionary<string, SqliteConnection> veritabanlari = new(StringComparer.OrdinalIgnoreCase);

    public SqlServerStandIn(string host, int port)
    {
        listener = new TcpListener(IPAddress.Parse(host), port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public SqlServerStandIn Start()
    {
        listener.Start();
        _ = Accept();
        return this;
    }

    public void Dispose()
    {
        listener.Stop();
        lock (veritabanlari) foreach (var db in veritabanlari.Values) db.Dispose();
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var paketBoyu = 4096;
        SqliteConnection db = null!;
        try
        {
            while (true)
            {
                var (tip, mesaj) = await Oku(stream);
                var cevap = new BinaryWriter(new MemoryStream());
                switch (tip)
                {
                    case 0x12: OnGiris(cevap); break;
                    case 0x10:
                        db = Giris(mesaj, cevap, out var istenen);
                        await Yaz(stream, cevap, paketBoyu);
                        paketBoyu = istenen;
                        continue;
                    case 0x01: Calistir(db, Encoding.Unicode.GetString(mesaj, Basliklar(mesaj), mesaj.Length - Basliklar(mesaj)), new(), false, cevap); break;
                    case 0x03: Rpc(db, mesaj, cevap); break;
                    case 0x06: Done(cevap, 0xFD, 0x20, 0, 0); break;
                    default: throw new NotSupportedException($"TDS packet type {tip}");
                }
                await Yaz(stream, cevap, paketBoyu);
            }
        }
        catch (Exception)
        {
            // The client closed the connection or sent what this stand-in does not speak.
        }
    }

    /// <summary>
    /// One message: the packets' payloads up to the one whose status has end-of-message set.
    /// </summary>
    private static async Task<(byte Tip, byte[] Mesaj)> Oku(NetworkStream stream)
    {
        var baslik = new byte[8];
        var mesaj = new MemoryStream();
        do
        {
            await stream.ReadExactlyAsync(baslik);
            var govde = new byte[BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(govde);
            mesaj.Write(govde);
        } while ((baslik[1] & 0x01) == 0);
        return (baslik[0], mesaj.ToArray());
    }

    private static async Task Yaz(NetworkStream stream, BinaryWriter cevap, int paketBoyu)
    {
        var veri = ((MemoryStream)cevap.BaseStream).ToArray();
        byte sira = 1;
        for (var i = 0; i == 0 || i < veri.Length; i += paketBoyu - 8)
        {
            var parca = veri.AsSpan(i, Math.Min(paketBoyu - 8, veri.Length - i));
            var son = i + parca.Length >= veri.Length;
            byte[] baslik = [0x04, (byte)(son ? 1 : 0), (byte)((parca.Length + 8) >> 8), (byte)(parca.Length + 8), 0, 0, sira++, 0];
            await stream.WriteAsync((byte[])[.. baslik, .. parca]);
        }
    }

    private static void OnGiris(BinaryWriter w)
    {
        (byte Secenek, byte[] Deger)[] secenekler = [(0, [16, 0, 0, 0, 0, 0]), (1, [2]), (2, [0]), (4, [0])];
        var konum = secenekler.Length * 5 + 1;
        foreach (var (secenek, deger) in secenekler)
        {
            w.Write(secenek);
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)konum));
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)deger.Length));
            konum += deger.Length;
        }
        w.Write((byte)0xFF);
        foreach (var (_, deger) in secenekler) w.Write(deger);
    }

    /// <summary>
    /// LOGIN7: the packet size asked for (offset 8) and the database (offset and length at 68).
    /// </summary>
    private SqliteConnection Giris(byte[] m, BinaryWriter w, out int paketBoyu)
    {
        paketBoyu = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(8));
        var ad = Encoding.Unicode.GetString(m, BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(68)), BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(70)) * 2);
        if (ad == "") ad = "master";
        SqliteConnection db;
        lock (veritabanlari)
        {
            if (!veritabanlari.TryGetValue(ad, out db!))
            {
                veritabanlari[ad] = db = new SqliteConnection("Data Source=:memory:");
                db.Open();
                // GETDATE and NEWID give text here: the date in TarihBicimi and the GUID's string
                // form. SQL Server returns datetime and uniqueidentifier values.
                db.CreateFunction("getdate", () => DateTime.Now.ToString(TarihBicimi, CultureInfo.InvariantCulture));
                db.CreateFunction("newid", () => Guid.NewGuid().ToString());
                db.CreateFunction("sqltipi", (string tip) => Tip(tip));
            }
        }
        EnvChange(w, 1, ad, "master");
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
        EnvChange(w, 4, paketBoyu.ToString(), "4096");
        const string program = "Stubs.Hosts";
        w.Write((byte)0xAD); w.Write((ushort)(10 + program.Length * 2)); w.Write((byte)1); w.Write([0x74, 0, 0, 4]);
        BVarchar(w, program); w.Write([16, 0, 0, 0]);
        Done(w, 0xFD, 0, 0, 0);
        return db;
    }

    /// <summary>
    /// RPC: sp_executesql's statement, its declaration, then the values by name.
    /// </summary>
    private void Rpc(SqliteConnection db, byte[] m, BinaryWriter w)
    {
        var p = Basliklar(m);
        var adUzunlugu = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(p));
        p += 2 + (adUzunlugu == 0xFFFF ? 2 : adUzunlugu * 2) + 2;
        var parametreler = new List<(string Ad, object Deger)>();
        while (p < m.Length) parametreler.Add(Parametre(m, ref p));
        // The second RPC parameter, the declaration list, is skipped, so each value keeps the type
        // of its TDS form rather than the declared type.
        Calistir(db, (string)parametreler[0].Deger, parametreler.Skip(2).ToDictionary(a => a.Ad, a => a.Deger, StringComparer.OrdinalIgnoreCase), true, w);
    }

    private static int Basliklar(byte[] m) => BinaryPrimitives.ReadInt32LittleEndian(m);

    /// <summary>
    /// A parameter's name, status, TYPE_INFO and value, read into what SQLite stores.
    /// </summary>
    private static (string, object) Parametre(byte[] m, ref int p)
    {
        var ad = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
        p += 1 + m[p] * 2 + 1;
        var tip = m[p++];
        if (tip == 0xE7)
        {
            var enCok = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(p));
            p += 7;
            if (enCok != 0xFFFF)
            {
                var uzunluk = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(p));
                p += 2;
                if (uzunluk == 0xFFFF) return (ad, DBNull.Value);
                p += uzunluk;
                return (ad, Encoding.Unicode.GetString(m, p - uzunluk, uzunluk));
            }
            var toplam = BinaryPrimitives.ReadUInt64LittleEndian(m.AsSpan(p));
            p += 8;
            if (toplam == ulong.MaxValue) return (ad, DBNull.Value);
            var metin = new MemoryStream();
            for (int parca; (parca = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(p))) > 0; p += parca) metin.Write(m, p += 4, parca);
            p += 4;
            return (ad, Encoding.Unicode.GetString(metin.ToArray()));
        }
        var olcek = tip is 0x6A or 0x6C ? m[(p += 3) - 1] : m[p++];
        var len = m[p++];
        var v = m.AsSpan(p, len);
        p += len;
        if (len == 0) return (ad, DBNull.Value);
        object deger = tip switch
        {
            0x26 => len switch { 1 => (long)v[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(v), 4 => BinaryPrimitives.ReadInt32LittleEndian(v), _ => BinaryPrimitives.ReadInt64LittleEndian(v) },
            0x68 => v[0] != 0 ? 1L : 0L,
            0x6D => len == 4 ? BinaryPrimitives.ReadSingleLittleEndian(v) : BinaryPrimitives.ReadDoubleLittleEndian(v),
            0x6F => Metin(new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(v)).AddTicks(BinaryPrimitives.ReadUInt32LittleEndian(v[4..]) * TimeSpan.TicksPerSecond / 300)),
            0x2A => Metin(new DateTime(1, 1, 1).AddDays((int)Sayi(v[^3..])).AddTicks((long)Sayi(v[..^3]) * (long)Math.Pow(10, 7 - olcek))),
            0x24 => new Guid(v).ToString(),
            0x6A or 0x6C => (double)((v[0] == 1 ? 1 : -1) * (decimal)Sayi(v[1..]) / (decimal)Math.Pow(10, olcek)),
            _ => throw new NotSupportedException($"TDS type {tip}")
        };
        return (ad, deger);
    }

    private static BigInteger Sayi(ReadOnlySpan<byte> v) => new(v, isUnsigned: true);

    private static string Metin(DateTime t) => t.ToString(TarihBicimi, CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs a batch under the database's lock, statement by statement, each answered with its rows
    /// or its count. A failing statement ends the batch with an ERROR token.
    /// </summary>
    private void Calistir(SqliteConnection db, string sql, Dictionary<string, object> degiskenler, bool rpc, BinaryWriter w)
    {
        var ifadeler = Bol(sql);
        ushort durum = 0;
        lock (db)
        {
            try
            {
                for (var i = 0; i < ifadeler.Count;) i = Yurut(db, ifadeler, i, true, degiskenler, rpc, w);
            }
            catch (Exception e)
            {
                var mesaj = e is SqliteException s ? s.Message.Replace("SQLite Error " + s.SqliteErrorCode + ": ", "").Trim('\'', '.') : e.Message;
                w.Write((byte)0xAA); w.Write((ushort)(14 + mesaj.Length * 2)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                w.Write((ushort)mesaj.Length); w.Write(Encoding.Unicode.GetBytes(mesaj)); BVarchar(w, ""); BVarchar(w, ""); w.Write(1);
                durum = 0x02;
            }
        }
        if (rpc)
        {
            w.Write((byte)0x79); w.Write(0);
        }
        Done(w, rpc ? (byte)0xFE : (byte)0xFD, durum, 0, 0);
    }

    /// <summary>
    /// The statement at i, or the block that BEGIN opens, or IF with its ELSE; returns the index
    /// after it. With calis false it is only stepped over.
    /// </summary>
    private static int Yurut(SqliteConnection db, List<List<string>> s, int i, bool calis, Dictionary<string, object> d, bool rpc, BinaryWriter w)
    {
        switch (s[i][0].ToUpperInvariant())
        {
            case "BEGIN":
                for (i++; s[i][0].ToUpperInvariant() != "END";) i = Yurut(db, s, i, calis, d, rpc, w);
                return i + 1;
            case "IF":
                var kosul = calis && Convert.ToInt64(Sorgu(db, $"SELECT CASE WHEN {Sqlite(s[i].Skip(1).ToList())} THEN 1 ELSE 0 END", d).Satirlar[0][0]) == 1;
                i = Yurut(db, s, i + 1, kosul, d, rpc, w);
                return i < s.Count && s[i][0].ToUpperInvariant() == "ELSE" ? Yurut(db, s, i + 1, calis && !kosul, d, rpc, w) : i;
        }
        if (calis) Tek(db, s[i], d, rpc, w);
        return i + 1;
    }

    private static void Tek(SqliteConnection db, List<string> t, Dictionary<string, object> d, bool rpc, BinaryWriter w)
    {
        var ilk = t[0].ToUpperInvariant();
        var atama = t.Count > 2 && t[1].StartsWith('@') && t[2] == "=";
        if (ilk == "DECLARE")
        {
            // Declared types and any initial value are dropped: each variable starts as NULL and
            // takes whatever type is later assigned to it.
            foreach (var ad in t.Where(a => a.StartsWith('@'))) d[ad] = DBNull.Value;
        }
        else if (ilk == "SET" && atama || ilk == "SELECT" && atama)
        {
            foreach (var satir in Sorgu(db, "SELECT " + Sqlite(t.Skip(3).ToList()), d).Satirlar) d[t[1]] = satir[0];
        }
        else if (ilk != "SET" && !(ilk == "ALTER" && t.Any(a => a.Equals("CONSTRAINT", StringComparison.OrdinalIgnoreCase))))
        {
            var sonuc = Sorgu(db, Sqlite(t), d);
            var cmd = (ushort)(ilk switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 });
            if (sonuc.Kolonlar.Length > 0) Satirlar(w, sonuc.Kolonlar, sonuc.Satirlar);
            Done(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(cmd == 0 ? 0x01 : 0x11), cmd, cmd == 0xC1 ? sonuc.Satirlar.Count : sonuc.Etkilenen);
        }
    }

    private static (string[] Kolonlar, List<object[]> Satirlar, int Etkilenen) Sorgu(SqliteConnection db, string sql, Dictionary<string, object> d)
    {
        using var komut = new SqliteCommand(sql, db);
        foreach (var (ad, deger) in d) komut.Parameters.AddWithValue(ad.StartsWith('@') ? ad : "@" + ad, deger);
        using var okuyucu = komut.ExecuteReader();
        var kolonlar = new string[okuyucu.FieldCount];
        var satirlar = new List<object[]>();
        for (var i = 0; i < kolonlar.Length; i++) kolonlar[i] = okuyucu.GetName(i) + "\0" + okuyucu.GetDataTypeName(i);
        while (okuyucu.Read())
        {
            var satir = new object[kolonlar.Length];
            okuyucu.GetValues(satir);
            satirlar.Add(satir);
        }
        return (kolonlar, satirlar, okuyucu.RecordsAffected);
    }

    /// <summary>
    /// Splits a batch into statements: a statement keyword outside parentheses and CASE starts the
    /// next one (SET inside UPDATE does not), and so does a semicolon.
    /// </summary>
    private static List<List<string>> Bol(string sql)
    {
        var ifadeler = new List<List<string>>();
        List<string>? ifade = null;
        int parantez = 0, kase = 0;
        foreach (Match m in Parca.Matches(sql))
        {
            var t = m.Value;
            var u = t.ToUpperInvariant();
            if (t.StartsWith("--") || t.StartsWith("/*")) continue;
            if (t == ";" && parantez == 0)
            {
                ifade = null;
                continue;
            }
            if (parantez == 0 && kase == 0 && Baslangic.Contains(u) && !(u == "SET" && ifade?[0].ToUpperInvariant() == "UPDATE")) ifade = null;
            if (ifade == null) ifadeler.Add(ifade = new());
            ifade.Add(t);
            parantez += t == "(" ? 1 : t == ")" ? -1 : 0;
            kase += u == "CASE" ? 1 : u == "END" && kase > 0 ? -1 : 0;
        }
        return ifadeler;
    }

    /// <summary>
    /// One statement in SQLite's words: no dbo schema, sys.Tables and INFORMATION_SCHEMA.COLUMNS
    /// from SQLite's catalog, TOP as LIMIT, + beside a string as ||, IDENTITY as AUTOINCREMENT,
    /// no (MAX) and no ON [PRIMARY].
    /// </summary>
    private static string Sqlite(List<string> t)
    {
        var o = new List<string>();
        string? limit = null;
        string Sonraki(int i, int k = 1) => i + k < t.Count ? t[i + k].ToUpperInvariant() : "";
        for (var i = 0; i < t.Count; i++)
        {
            var u = t[i].ToUpperInvariant();
            if (u is "DBO" or "[DBO]" && Sonraki(i) == ".") i++;
            else if (u == "SYS" && Sonraki(i) == "." && Sonraki(i, 2) == "TABLES")
            {
                o.Add("(SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')");
                i += 2;
            }
            else if (u == "INFORMATION_SCHEMA" && Sonraki(i) == "." && Sonraki(i, 2) == "COLUMNS")
            {
                o.Add("(SELECT m.name TABLE_NAME, c.name COLUMN_NAME, sqltipi(c.type) DATA_TYPE FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table')");
                i += 2;
            }
            else if (u == "TOP" && i > 0 && t[i - 1].ToUpperInvariant() == "SELECT") limit = t[++i];
            else if (u == "(" && Sonraki(i) == "MAX" && Sonraki(i, 2) == ")") i += 2;
            else if (u == "ON" && Sonraki(i) == "[PRIMARY]") i++;
            else if (u == "+" && (i > 0 && t[i - 1].EndsWith('\'') || Sonraki(i).EndsWith('\''))) o.Add("||");
            else o.Add(u switch { "COUNT_BIG" => "COUNT", "SCOPE_IDENTITY" => "last_insert_rowid", _ when u.StartsWith("N'") => t[i][1..], _ => t[i] });
        }
        return Kimlik.Replace(string.Join(" ", o), "INTEGER PRIMARY KEY AUTOINCREMENT$1$2") + (limit == null ? "" : " LIMIT " + limit);
    }

    /// <summary>
    /// A declared type's name without brackets, length or case; SQLite's INTEGER key is bigint.
    /// </summary>
    private static string Tip(string tip)
    {
        tip = tip.Replace("[", "").Replace("]", "").Split('(')[0].Trim().ToLowerInvariant();
        return tip == "integer" ? "bigint" : tip;
    }

    /// <summary>
    /// COLMETADATA, typed from each column's declared type (a column without one, from its values),
    /// then a ROW for each row.
    /// </summary>
    private static void Satirlar(BinaryWriter w, string[] kolonlar, List<object[]> satirlar)
    {
        var tipler = new string[kolonlar.Length];
        var olcekler = new byte[kolonlar.Length];
        w.Write((byte)0x81); w.Write((ushort)kolonlar.Length);
        for (var k = 0; k < kolonlar.Length; k++)
        {
            var tip = Tip(kolonlar[k].Split('\0')[1]);
            var ornek = satirlar.Select(s => s[k]).FirstOrDefault(v => v is not DBNull);
            tipler[k] = tip = tip switch
            {
                "tinyint" or "smallint" or "int" or "bigint" or "bit" or "datetime" or "datetime2" or "decimal" or "float" or "real" or "uniqueidentifier" => tip,
                "blob" when ornek is long => "bigint",
                "blob" when ornek is double => "float",
                _ => "nvarchar"
            };
            // Every column goes with user type 0 and the nullable flag set, whatever the table
            // declares.
            w.Write(0); w.Write((ushort)0x0009);
            switch (tip)
            {
                case "tinyint" or "smallint" or "int" or "bigint": w.Write((byte)0x26); w.Write(Boy(tip)); break;
                case "bit": w.Write([0x68, 1]); break;
                case "datetime": w.Write([0x6F, 8]); break;
                case "datetime2": w.Write([0x2A, 7]); break;
                case "decimal":
                    olcekler[k] = (byte)satirlar.Select(s => s[k] is DBNull ? 0 : Convert.ToDecimal(s[k], CultureInfo.InvariantCulture).Scale).DefaultIfEmpty(0).Max();
                    // Decimal columns always go as precision 38 with the largest scale among the
                    // values sent, not the column's declared precision and scale.
                    w.Write([0x6A, 17, 38, olcekler[k]]);
                    break;
                // real is sent as an 8-byte float, where SQL Server sends a real column as 4
                // bytes.
                case "float" or "real": w.Write([0x6D, 8]); break;
                case "uniqueidentifier": w.Write([0x24, 16]); break;
                // Every other type, char and varchar included, goes as nvarchar(max) in PLP form.
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            BVarchar(w, kolonlar[k].Split('\0')[0]);
        }
        foreach (var satir in satirlar)
        {
            w.Write((byte)0xD1);
            for (var k = 0; k < satir.Length; k++) Deger(w, tipler[k], olcekler[k], satir[k]);
        }
    }

    private static byte Boy(string tip) => tip switch { "tinyint" => 1, "smallint" => 2, "int" => 4, _ => 8 };

    private static void Deger(BinaryWriter w, string tip, byte olcek, object v)
    {
        if (v is DBNull)
        {
            if (tip == "nvarchar") w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        var c = CultureInfo.InvariantCulture;
        switch (tip)
        {
            case "tinyint" or "smallint" or "int" or "bigint":
                var boy = Boy(tip);
                w.Write(boy);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(v, c))[..boy]);
                break;
            case "bit": w.Write((byte)1); w.Write((byte)(Convert.ToInt64(v, c) != 0 ? 1 : 0)); break;
            case "datetime" or "datetime2":
                var t = DateTime.Parse(Convert.ToString(v, c)!, c);
                if (tip == "datetime2")
                {
                    w.Write((byte)8);
                    w.Write(BitConverter.GetBytes(t.TimeOfDay.Ticks)[..5]);
                    w.Write(BitConverter.GetBytes((int)(t.Date - DateTime.MinValue).TotalDays)[..3]);
                }
                else
                {
                    w.Write((byte)8);
                    w.Write((int)(t.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
                break;
            case "decimal":
                var d = decimal.Truncate(Math.Round(Convert.ToDecimal(v, c), olcek) * (decimal)Math.Pow(10, olcek));
                var b = decimal.GetBits(d);
                w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(b[0]); w.Write(b[1]); w.Write(b[2]); w.Write(0);
                break;
            case "float" or "real": w.Write((byte)8); w.Write(Convert.ToDouble(v, c)); break;
            case "uniqueidentifier": w.Write((byte)16); w.Write(Guid.Parse(Convert.ToString(v, c)!).ToByteArray()); break;
            default:
                var metin = Encoding.Unicode.GetBytes(Convert.ToString(v, c)!);
                w.Write((ulong)metin.Length);
                if (metin.Length > 0)
                {
                    w.Write(metin.Length);
                    w.Write(metin);
                }
                w.Write(0);
                break;
        }
    }

    private static void EnvChange(BinaryWriter w, byte tip, string yeni, string eski)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + (yeni.Length + eski.Length) * 2)); w.Write(tip);
        BVarchar(w, yeni); BVarchar(w, eski);
    }

    private static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    private static void Done(BinaryWriter w, byte token, ushort durum, ushort komut, long sayi)
    {
        w.Write(token); w.Write(durum); w.Write(komut); w.Write(sayi);
    }
}
