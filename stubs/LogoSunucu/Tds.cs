// Part of the Logo stand-in: the TDS 7.4 subset that Microsoft.Data.SqlClient uses here (PRELOGIN
// with no encryption, LOGIN7 with a SQL login, SQL batch, RPC sp_executesql), answered from SQLite.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public sealed class TdsSunucu : IDisposable
{
    private readonly TcpListener dinleyici;
    private readonly string kullanici, parola, veritabani, sqlite;
    public int Port => ((IPEndPoint)dinleyici.LocalEndpoint).Port;

    public TdsSunucu(int port, string kullanici, string parola, string veritabani, string sqlite)
    {
        (this.kullanici, this.parola, this.veritabani, this.sqlite) = (kullanici, parola, veritabani, sqlite);
        dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (true) _ = Oturum(await dinleyici.AcceptTcpClientAsync());
        });
    }

    public void Dispose() => dinleyici.Stop();

    private async Task Oturum(TcpClient istemci)
    {
        using var _ = istemci;
        var ag = istemci.GetStream();
        SqliteConnection? db = null;
        try
        {
            while (await PaketOku(ag) is var (tip, v))
            {
                var c = new Cikti();
                // The reply is a fixed byte sequence that always declares encryption unsupported,
                // whereas SQL Server answers from its own version and encryption settings.
                if (tip == 0x12) // PRELOGIN: VERSION, ENCRYPTION = 2 (desteklenmiyor), son
                    c.B([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                else if (tip == 0x10) // LOGIN7
                {
                    string Alan(int yer) => Encoding.Unicode.GetString(v, U16(v, yer), U16(v, yer + 2) * 2);
                    var pb = v.AsSpan(U16(v, 44), U16(v, 46) * 2).ToArray();
                    for (var i = 0; i < pb.Length; i++) { var x = pb[i] ^ 0xA5; pb[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
                    if (Alan(40) != kullanici || Encoding.Unicode.GetString(pb) != parola)
                        c.Hata(18456, 14, $"Login failed for user '{Alan(40)}'.").Bitti(0xFD, 2, 0);
                    else if (!string.Equals(Alan(68), veritabani, StringComparison.OrdinalIgnoreCase))
                        c.Hata(4060, 11, $"Cannot open database \"{Alan(68)}\" requested by the login.").Bitti(0xFD, 2, 0);
                    else
                    {
                        db = new SqliteConnection(sqlite);
                        db.Open();
                        var ad = Encoding.Unicode.GetBytes(veritabani);
                        c.B(0xE3).U16(3 + ad.Length).B(1, (byte)veritabani.Length).B(ad).B(0); // ENVCHANGE veritabani
                        c.B(0xE3).U16(8).B(7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0);           // ENVCHANGE collation
                        var pr = Encoding.Unicode.GetBytes("LogoSunucu");
                        c.B(0xAD).U16(10 + pr.Length).B(1, 0x74, 0, 0, 4, (byte)(pr.Length / 2)).B(pr).B(16, 0, 0, 0); // LOGINACK
                        c.Bitti(0xFD, 0, 0);
                    }
                    await c.Gonder(ag);
                    if (db is null) return;
                    continue;
                }
                else if (tip == 0x06) c.Bitti(0xFD, 0x20, 0); // ATTENTION
                else if (tip == 0x01) Calistir(db!, c, Encoding.Unicode.GetString(v, BinaryPrimitives.ReadInt32LittleEndian(v), v.Length - BinaryPrimitives.ReadInt32LittleEndian(v)), [], 0xFD);
                else if (tip == 0x03) Rpc(db!, c, v);
                else c.Hata(50000, 16, $"Paket tipi {tip} desteklenmiyor.").Bitti(0xFD, 2, 0);
                await c.Gonder(ag);
            }
        }
        catch (IOException) { }
        finally { db?.Dispose(); }
    }

    private static int U16(byte[] v, int yer) => BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(yer));

    // sp_executesql: @stmt, @params, sonra adli degerler (int, smallint, nvarchar)
    private static void Rpc(SqliteConnection db, Cikti c, byte[] v)
    {
        var p = BinaryPrimitives.ReadInt32LittleEndian(v);
        var adUz = U16(v, p); p += 2;
        if (adUz == 0xFFFF) p += 2; else p += adUz * 2;
        p += 2; // secenekler
        var degerler = new List<(string, object?)>();
        while (p < v.Length)
        {
            var ad = Encoding.Unicode.GetString(v, p + 1, v[p] * 2); p += 1 + v[p] * 2 + 1;
            var tip = v[p++];
            object? deger;
            if (tip == 0x26) // INTN
            {
                var uz = v[p + 1]; p += 2;
                deger = uz switch { 0 => null, 1 => v[p], 2 => BinaryPrimitives.ReadInt16LittleEndian(v.AsSpan(p)), 4 => BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(p)), _ => BinaryPrimitives.ReadInt64LittleEndian(v.AsSpan(p)) };
                p += uz;
            }
            else if (tip == 0xE7 && U16(v, p) != 0xFFFF) // NVARCHAR (n), nvarchar(max) degil
            {
                var uz = U16(v, p + 7); p += 9;
                deger = uz == 0xFFFF ? null : Encoding.Unicode.GetString(v, p, uz);
                if (uz != 0xFFFF) p += uz;
            }
            else { c.Hata(50000, 16, $"Parametre tipi 0x{tip:X2} desteklenmiyor.").Bitti(0xFE, 2, 0); return; }
            degerler.Add((ad, deger));
        }
        Calistir(db, c, (string)degerler[0].Item2!, degerler.Skip(2).ToList(), 0xFE);
    }

    // T-SQL'in TOP n'i SQLite'ta LIMIT n olur; gerisi oldugu gibi
    private static void Calistir(SqliteConnection db, Cikti c, string sql, List<(string Ad, object? Deger)> parametreler, byte son)
    {
        sql = sql.Trim().TrimEnd(';');
        // Only the first TOP n is rewritten as a trailing LIMIT; any other T-SQL syntax reaches
        // SQLite unchanged, unlike SQL Server, which runs T-SQL itself.
        var top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        if (top.Success) sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (ad, deger) in parametreler) cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
            using var rd = cmd.ExecuteReader();
            var satirlar = new List<object?[]>();
            while (rd.Read())
            {
                var s = new object?[rd.FieldCount];
                for (var i = 0; i < s.Length; i++) s[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                satirlar.Add(s);
            }
            if (rd.FieldCount == 0) { c.Bitti(son, 0x10, Math.Max(rd.RecordsAffected, 0)); return; }
            // sutun tipi ilk dolu degerden: tamsayi INTN(8), ondalik FLTN(8), gerisi NVARCHAR
            var tipler = Enumerable.Range(0, rd.FieldCount)
                .Select(i => satirlar.Select(s => s[i]).FirstOrDefault(x => x is not null) switch { long => 0x26, double => 0x6D, _ => 0xE7 }).ToArray();
            // Column types are guessed from each column's first non-null value, so an all-null
            // column is sent as nvarchar and decimals as float, unlike SQL Server, which sends the
            // declared types.
            c.B(0x81).U16(tipler.Length);
            for (var i = 0; i < tipler.Length; i++)
            {
                c.B(0, 0, 0, 0, 1, 0, (byte)tipler[i]);
                if (tipler[i] == 0xE7) c.U16(8000).B(0x09, 0x04, 0xD0, 0x00, 0x34); else c.B(8);
                c.B((byte)rd.GetName(i).Length).B(Encoding.Unicode.GetBytes(rd.GetName(i)));
            }
            foreach (var s in satirlar)
            {
                c.B(0xD1);
                for (var i = 0; i < s.Length; i++)
                {
                    if (tipler[i] == 0xE7 && s[i] is null) c.U16(0xFFFF);
                    else if (tipler[i] == 0xE7) { var m = Encoding.Unicode.GetBytes(Convert.ToString(s[i])!); c.U16(m.Length).B(m); }
                    else if (s[i] is null) c.B(0);
                    else c.B(8).B(tipler[i] == 0x26 ? BitConverter.GetBytes(Convert.ToInt64(s[i])) : BitConverter.GetBytes(Convert.ToDouble(s[i])));
                }
            }
            c.Bitti(son, 0x10, satirlar.Count);
        }
        catch (SqliteException e)
        {
            // Only missing tables (208) and columns (207) get SQL Server's numbers; every other
            // SQLite error is reported as 102.
            var no = e.Message.Contains("no such table") ? 208 : e.Message.Contains("no such column") ? 207 : 102;
            c.Hata(no, 16, e.Message).Bitti(son, 2, 0);
        }
    }

    // EOM'a kadar paketleri birlestirir; baglanti kapaninca null
    private static async Task<(byte, byte[])?> PaketOku(Stream ag)
    {
        var veri = new MemoryStream();
        var baslik = new byte[8];
        while (true)
        {
            try { await ag.ReadExactlyAsync(baslik); } catch (EndOfStreamException) { return null; }
            var govde = new byte[BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2)) - 8];
            await ag.ReadExactlyAsync(govde);
            veri.Write(govde);
            if ((baslik[1] & 1) != 0) return (baslik[0], veri.ToArray());
        }
    }

    private sealed class Cikti
    {
        private readonly MemoryStream m = new();
        public Cikti B(params byte[] b) { m.Write(b); return this; }
        public Cikti U16(int x) => B((byte)x, (byte)(x >> 8));

        public Cikti Hata(int no, byte sinif, string mesaj)
        {
            var msj = Encoding.Unicode.GetBytes(mesaj);
            return B(0xAA).U16(4 + 1 + 1 + 2 + msj.Length + 1 + 1 + 4).B(BitConverter.GetBytes(no)).B(1, sinif)
                .U16(mesaj.Length).B(msj).B(0, 0, 0, 0, 0, 0);
        }

        public Cikti Bitti(byte token, int durum, long satir) => B(token).U16(durum).U16(0).B(BitConverter.GetBytes(satir));

        // 4096 baytlik TABULAR RESULT (0x04) paketleri
        public async Task Gonder(Stream ag)
        {
            var v = m.ToArray();
            byte no = 1;
            for (var i = 0; i == 0 || i < v.Length; i += 4088, no++)
            {
                var uz = Math.Min(4088, v.Length - i);
                var p = new byte[8 + uz];
                p[0] = 4; p[1] = (byte)(i + uz >= v.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
                p[6] = no;
                v.AsSpan(i, uz).CopyTo(p.AsSpan(8));
                await ag.WriteAsync(p);
            }
        }
    }
}
