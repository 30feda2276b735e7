/*
 * These end-to-end tests start the relay stub in-process on a loopback port chosen by the OS,
 * together with the Logo server fixture. They pair the connector with the "eslestir" command, then
 * run KonnektorServisi and send requests through the relay's HTTP endpoint. Because the service
 * connects in the background, every outcome is polled with Bekle.
 */
using Microsoft.AspNetCore.Builder;
using System.Net.Http.Json;
using LogoConnector;
using LogoConnector.Ayar;
using LogoProtocol;
using Microsoft.Extensions.Logging.Abstractions;

// servis döngüsü, relay yerine geçen (stubs/Relay) ve Logo yerine geçen sunucuyla
public class ServisTestleri(LogoSunucuFixture f) : IClassFixture<LogoSunucuFixture>
{
    /// <summary>
    /// Port 0 makes the OS pick a free port, and relay.Urls gives the real address. The connector's
    /// relay URL is that address in ws form plus /baglan. A code is fetched from /kod unless the
    /// caller passes its own.
    /// </summary>
    private static async Task<(WebApplication, HttpClient, string)> RelayVeEslestir(LogoSunucuFixture f, string? kod = null)
    {
        var relay = Relay.Kur(["--urls", "http://127.0.0.1:0"]);
        await relay.StartAsync();
        var http = new HttpClient { BaseAddress = new Uri(relay.Urls.First()) };
        var d = Ortam.YeniVeriDizini();
        new KonnektorAyarlari { RelayUrl = relay.Urls.First().Replace("http", "ws") + "/baglan", Logo = f.Logo() }.Kaydet(Yollar.Ayar(d));
        // Sql.Par1 is the password the fixture's SQL server was started with, so the service can
        // reach the Logo DB.
        new Sirlar { DbPassword = "Sql.Par1" }.Kaydet(Yollar.Sirlar(d));
        kod ??= await (await http.PostAsync("/kod", null)).Content.ReadAsStringAsync();
        Assert.Equal(0, (await Ortam.Komut("", "eslestir", kod)).Kod);
        return (relay, http, d);
    }

    private static async Task<KonnektorServisi> Baslat(string d)
    {
        var s = new KonnektorServisi(d, NullLogger<KonnektorServisi>.Instance);
        await s.StartAsync(CancellationToken.None);
        return s;
    }

    private static async Task<T> Bekle<T>(Func<Task<T?>> dene)
    {
        // Tries up to 200 times, 100 ms apart and with no delay before the first try, which is
        // about 20 s in all, then throws TimeoutException. A null result means not yet.
        for (var i = 0; i < 200; i++, await Task.Delay(100))
            if (await dene() is { } t) return t;
        throw new TimeoutException();
    }

    // relay, konnektör bağlanana dek 503 verir
    private static Task<Zarf> Istek(HttpClient http) => Bekle(async () =>
    {
        var r = await http.PostAsync("/istek/test_connection", null);
        // Any non-success status, including the 503, gives null, so Bekle tries again.
        return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<Zarf>(Tel.Json) : null;
    });

    [Fact]
    public async Task Kodla_eslesir_istegi_yanitlar_yeniden_baslayinca_kimlikle_doner()
    {
        var (relay, http, d) = await RelayVeEslestir(f);
        await using var _ = relay;
        var servis = await Baslat(d);
        var cevap = await Istek(http);
        Assert.True(cevap is { Ok: true, Id.Length: > 0 });
        // The reply's data reports "db" as true, so the DB check against the fixture passed.
        Assert.True(cevap.Data!.Value.GetProperty("db").GetBoolean());
        var durum = KonnektorDurumu.Yukle(Yollar.Durum(d));
        // After the first connection the state must be paired, with the pending code cleared and
        // both the enrollment and last-connection times set. The operation timings file must also
        // hold an entry for test_connection.
        Assert.True(durum is { Eslesmis: true, PendingPairCode: null, SonBaglantiUtc: not null, EnrolledUtc: not null });
        Assert.True(IslemSureleri.Yukle(Yollar.IslemSureleri(d)).ContainsKey("test_connection"));
        await servis.StopAsync(CancellationToken.None);

        // The second start has no pending code, so the service must connect with the stored
        // identity. The ConnectorId is expected to stay unchanged.
        servis = await Baslat(d);
        Assert.True((await Istek(http)).Ok);
        Assert.Equal(durum.ConnectorId, KonnektorDurumu.Yukle(Yollar.Durum(d)).ConnectorId);
        await servis.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Reddedilen_kod_SonHata_olur()
    {
        // The relay never issued this code, so enrollment is refused. The service must record the
        // refusal in SonHata, with text containing "reddetti", and stay unpaired. Bekle waits
        // until SonHata is not null.
        var (relay, _, d) = await RelayVeEslestir(f, "ivmlg1.verilmemis");
        await using var __ = relay;
        var servis = await Baslat(d);
        var hata = await Bekle(() => Task.FromResult(KonnektorDurumu.Yukle(Yollar.Durum(d)).SonHata));
        Assert.Contains("reddetti", hata);
        Assert.False(KonnektorDurumu.Yukle(Yollar.Durum(d)).Eslesmis);
        await servis.StopAsync(CancellationToken.None);
    }
}
