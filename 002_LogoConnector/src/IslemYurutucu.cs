/*
 * Runs the operations the relay asks for and opens the Logo SQL connections. Calistir checks the
 * requested op against IslemKurali.AcikIslemler, runs the connection test, embeds its result in
 * the reply's Data and reports the elapsed time through Olculdu. The test opens the read database,
 * then the write database and the REST token endpoint only when each is configured.
 * LogoBaglantiKaynagi builds connection strings from LogoAyarlari and Sirlar. IslemSureleri keeps
 * the last duration of each operation in a JSON file.
 */
using System.Text;
using System.Text.Json;
using LogoConnector.Ayar;
using LogoProtocol;
using Microsoft.Data.SqlClient;
using Norsatro.LogoYazici;

namespace LogoConnector;

// relay'den gelen bir istek zarfini calistirir, ayni Id ile cevap zarfi dondurur
public sealed class IslemYurutucu(KonnektorAyarlari ayar, Sirlar sirlar, TimeProvider saat) {
    // bilinen islemler; deger: Logo'ya yazar mi (salt-okumada kapanir)
    internal static readonly Dictionary<string, bool> Islemler = new() { ["test_connection"] = false };

    // her calismanin suresi (islem, sure): servis IslemSureleri dosyasina yazar
    public Action<string, TimeSpan>? Olculdu { get; init; }

    /// <summary>
    /// The reply always copies the request's Id and Op, including on refusal.
    /// </summary>
    public async Task<Zarf> Calistir(Zarf istek, CancellationToken ct) {
        var cevap = new Zarf { T = "res", Id = istek.Id, Op = istek.Op };
        // A null Op is checked as an empty string, which is never in the list; refused ops return
        // before timing, so Olculdu does not see them.
        if (!IslemKurali.AcikIslemler(ayar).Contains(istek.Op ?? "")) {
            cevap.Ok = false;
            cevap.Err = $"'{istek.Op}' işlemi kapalı ya da bilinmiyor.";
            return cevap;
        }
        var basla = saat.GetTimestamp();
        try {
            // Every op that passes the check runs the connection test, and its result is embedded
            // as a JsonElement with the wire options.
            cevap.Data = JsonSerializer.SerializeToElement(await BaglantiTestiAsync(ct), Tel.Json);
            cevap.Ok = true;
        } catch (Exception e) when (e is not OperationCanceledException) {
            cevap.Ok = false;
            cevap.Err = e.Message;
        }
        Olculdu?.Invoke(istek.Op!, saat.GetElapsedTime(basla));
        return cevap;
    }

    private async Task<BaglantiTesti> BaglantiTestiAsync(CancellationToken ct) {
        var k = new LogoBaglantiKaynagi(ayar.Logo, sirlar);
        // An unconfigured read database gives false with an explanation, because Db is a plain
        // bool, while the write database and REST give null. With only DbServer and DbName set the
        // result is (true, "server / db (SQL Server version)", null, null, null, null).
        var (db, dbMesaj) = ayar.Logo.DbTanimli ? await Dene(k.OkumaAcAsync, ct) : (false, "tanımsız (LogoConnector ayar)");
        (bool, string)? yazma = ayar.Logo.WriteDbTanimli ? await Dene(k.YazmaAcAsync, ct) : null;
        (bool, string)? rest = ayar.Logo.RestTanimli ? await RestDene(ct) : null;
        return new BaglantiTesti(db, dbMesaj, yazma?.Item1, yazma?.Item2, rest?.Item1, rest?.Item2);
    }

    /// <summary>
    /// Opens the connection only to describe it and disposes it at once; exception types other than
    /// these three propagate and fail the whole operation in Calistir.
    /// </summary>
    private static async Task<(bool, string)> Dene(Func<CancellationToken, Task<SqlConnection>> ac, CancellationToken ct) {
        try {
            await using var c = await ac(ct);
            return (true, $"{c.DataSource} / {c.Database} (SQL Server {c.ServerVersion})");
        } catch (Exception e) when (e is SqlException or InvalidOperationException or ArgumentException) {
            return (false, e.Message);
        }
    }

    // Logo Object REST: token istegi; token donerse OK
    private async Task<(bool, string)> RestDene(CancellationToken ct) {
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var istek = new HttpRequestMessage(HttpMethod.Post, ayar.Logo.RestUrl.TrimEnd('/') + "/api/v1/token") {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> {
                    ["grant_type"] = "password", ["username"] = ayar.Logo.RestUser,
                    ["password"] = sirlar.RestUserPassword ?? "", ["firmno"] = ayar.Logo.FirmNumber.ToString() }) };
            istek.Headers.Authorization = new("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(ayar.Logo.RestClientId + ":" + sirlar.RestClientSecret)));
            using var c = await http.SendAsync(istek, ct);
            // A failing status is reported as number and reason phrase, for example "401
            // Unauthorized"; success also needs an access_token property in a JSON body.
            if (!c.IsSuccessStatusCode) return (false, $"{(int)c.StatusCode} {c.ReasonPhrase}");
            using var j = JsonDocument.Parse(await c.Content.ReadAsStringAsync(ct));
            return j.RootElement.TryGetProperty("access_token", out _) ? (true, "token alındı") : (false, "yanıtta token yok");
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException) {
            return (false, e.Message);
        }
    }
}

// konnektorun Logo ayarlari ve parolalariyla kutuphanenin baglanti kaynagi
public sealed class LogoBaglantiKaynagi(LogoAyarlari logo, Sirlar sirlar) : ILogoBaglantiKaynagi {
    public string FirmaOneki => logo.FirmPrefix;
    public string DonemOneki => logo.PeriodPrefix;

    public Task<SqlConnection> OkumaAcAsync(CancellationToken ct) =>
        Ac(logo.DbServer, logo.DbName, logo.DbUser, sirlar.DbPassword, ct);
    /// <summary>
    /// Without a separate write database, writes use the read database's server, name, user and
    /// password.
    /// </summary>
    public Task<SqlConnection> YazmaAcAsync(CancellationToken ct) => logo.WriteDbTanimli
        ? Ac(logo.WriteDbServer, logo.WriteDbName, logo.WriteDbUser, sirlar.WriteDbPassword, ct)
        : OkumaAcAsync(ct);

    // kullanici varsa SQL girisi, yoksa Windows kimligi; sertifikasi kurulmamis Logo sunucusu da cevap versin
    private static async Task<SqlConnection> Ac(string sunucu, string db, string kullanici, string? parola, CancellationToken ct) {
        var b = new SqlConnectionStringBuilder {
            DataSource = sunucu, InitialCatalog = db, ApplicationName = "LogoConnector",
            Encrypt = SqlConnectionEncryptOption.Optional, TrustServerCertificate = true };
        // A blank user switches to Windows authentication and the password is not used; a null
        // password is sent as empty.
        if (string.IsNullOrWhiteSpace(kullanici)) b.IntegratedSecurity = true;
        else { b.UserID = kullanici; b.Password = parola ?? ""; }
        var c = new SqlConnection(b.ConnectionString);
        try {
            await c.OpenAsync(ct);
            return c;
        } catch {
            await c.DisposeAsync();
            throw;
        }
    }
}

public static class YazmaYontemiKurali {
    // acik db / rest kalir; bos: yazma DB'si varsa db, yoksa REST varsa rest, yoksa null
    public static string? Sec(LogoAyarlari logo) => logo.TransferMethod switch {
        "db" or "rest" => logo.TransferMethod,
        "" => logo.WriteDbTanimli ? "db" : logo.RestTanimli ? "rest" : null,
        _ => null,
    };
}

public static class IslemKurali {
    // IslemYurutucu'nun bildikleri, eksi DisabledOps, salt-okumada eksi Logo'ya yazanlar
    public static List<string> AcikIslemler(KonnektorAyarlari ayar) => IslemYurutucu.Islemler
        .Where(i => !(ayar.ReadOnly && i.Value) && !ayar.DisabledOps.Contains(i.Key, StringComparer.OrdinalIgnoreCase))
        .Select(i => i.Key).ToList();
}

public sealed record IslemSuresi(double Ms, DateTimeOffset Utc);

// her islemin son suresi (servisin gordugu)
public static class IslemSureleri {
    /// <summary>
    /// A missing file (FileNotFoundException is an IOException) or unreadable JSON gives an empty
    /// set, and the next Kaydet then rewrites the file with only the new entry.
    /// </summary>
    public static Dictionary<string, IslemSuresi> Yukle(string yol) {
        try {
            return JsonSerializer.Deserialize<Dictionary<string, IslemSuresi>>(File.ReadAllText(yol), Yollar.Json) ?? new();
        } catch (Exception e) when (e is IOException or JsonException) {
            return new();
        }
    }

    /// <summary>
    /// Read, replace and write back, so each operation keeps only its latest duration.
    /// </summary>
    public static void Kaydet(string yol, string islem, TimeSpan sure, DateTimeOffset utc) {
        var d = Yukle(yol);
        d[islem] = new IslemSuresi(sure.TotalMilliseconds, utc);
        Yollar.AtomikYaz(yol, JsonSerializer.Serialize(d, Yollar.Json));
    }

    /// <summary>
    /// Sorted by name, with the name padded to 20 characters, milliseconds right-aligned in 8 with
    /// no decimals, then the time in local short format.
    /// </summary>
    public static string Metin(Dictionary<string, IslemSuresi> sureler) => sureler.Count == 0
        ? "  (henüz yok)"
        : string.Join(Environment.NewLine, sureler.OrderBy(s => s.Key)
            .Select(s => $"  {s.Key,-20} {s.Value.Ms,8:0} ms   {s.Value.Utc.ToLocalTime():g}"));
}
