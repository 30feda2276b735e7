/*
 * LogoSunucuFixture starts the Logo server stub inside the test process, with its SQL and REST
 * ports chosen by the OS, and hands out matching settings and connection sources. IClassFixture
 * gives each test class that uses it its own instance. VeritabaniTestleri runs the LogoYazici DB
 * helpers and the "test" command against it. The expected rates, codes and GUIDs are values that
 * server serves.
 */
using LogoConnector;
using LogoConnector.Ayar;
using Microsoft.Extensions.Logging.Abstractions;
using Norsatro.LogoYazici;

// Logo yerine geçen sunucu (stubs/LogoSunucu) boş bir loopback portunda, testin kendi sürecinde
public sealed class LogoSunucuFixture : IAsyncLifetime
{
    public LogoSunucu Sunucu = null!;

    /// <summary>
    /// These credentials must match the ones the tests use: Sql.Par1 for SQL, cid and csec for the
    /// REST client, and LOGO with Rest.Par2 for the REST user.
    /// </summary>
    public async Task InitializeAsync() => Sunucu = await LogoSunucu.Baslat(["--sql-port", "0", "--rest-port", "0",
        "--db", "LOGO", "--user", "sa", "--password", "Sql.Par1", "--client-id", "cid", "--client-secret", "csec",
        "--rest-user", "LOGO", "--rest-password", "Rest.Par2"]);

    public Task DisposeAsync() => Sunucu.DisposeAsync().AsTask();

    public LogoAyarlari Logo(int firma = 9) => new()
    {
        FirmNumber = firma, PeriodNumber = 1, DbServer = "127.0.0.1," + Sunucu.SqlPort, DbName = "LOGO", DbUser = "sa",
    };

    public LogoBaglantiKaynagi Kaynak(int firma = 9) => new(Logo(firma), new Sirlar { DbPassword = "Sql.Par1" });
}

public class VeritabaniTestleri(LogoSunucuFixture f) : IClassFixture<LogoSunucuFixture>
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private static readonly DateTime Gun10 = new(2026, 12, 10);

    [Fact]
    public async Task Raporlama_dovizi_ve_kuru()
    {
        await using (var c = await f.Kaynak().OkumaAcAsync(Ct))
        {
            // Firm "009" reports currency 20 and firm "005" reports 1.
            Assert.Equal(20, await LogoYardimcilari.RaporlamaDoviziAsync(c, "009", null, NullLogger.Instance, Ct));
            Assert.Equal(1, await LogoYardimcilari.RaporlamaDoviziAsync(c, "005", null, NullLogger.Instance, Ct));
            using var cmd = c.CreateCommand();
            // Renaming L_CAPIFIRM makes the lookup fall back to 1 rather than throw. The finally
            // block renames the table back, because later tests in this class share the same
            // server.
            cmd.CommandText = "ALTER TABLE L_CAPIFIRM RENAME TO L_CAPIFIRM_YOK";
            await cmd.ExecuteNonQueryAsync();
            try { Assert.Equal(1, await LogoYardimcilari.RaporlamaDoviziAsync(c, "009", null, NullLogger.Instance, Ct)); }
            finally
            {
                cmd.CommandText = "ALTER TABLE L_CAPIFIRM_YOK RENAME TO L_CAPIFIRM";
                await cmd.ExecuteNonQueryAsync();
            }
        }
        // The reporting rate for day 10 is 36.5. For day 11 it is 0, with no fallback to an
        // earlier day.
        Assert.Equal(36.5m, await LogoYardimcilari.RaporlamaKuruAsync(f.Kaynak(), Gun10, 1, NullLogger.Instance, Ct));
        Assert.Equal(0m, await LogoYardimcilari.RaporlamaKuruAsync(f.Kaynak(), Gun10.AddDays(1), 1, NullLogger.Instance, Ct));
    }

    [Fact]
    public async Task Gunluk_kur_ve_en_son_yayimlanan()
    {
        async Task<LogoFisUyumu.KurBilgisi> Kur(short pb, DateTime t) =>
            await LogoYardimcilari.GunlukKurAsync(f.Kaynak(), pb, t, 1, NullLogger.Instance, Ct);

        // A time of 15:00 still matches day 10's rate of 34.1.
        Assert.Equal(new(34.1m, Gun10, 34.1m), await Kur(1, Gun10.AddHours(15)));
        // 11'indeki kur 0: atlanır, iki gün eski 10'u gelir
        Assert.Equal(new(0m, Gun10, 34.1m), await Kur(1, Gun10.AddDays(2)));
        // Currency 17 has no rate, so the result is all zero with a null date.
        Assert.Equal(new(0m, null, 0m), await Kur(17, Gun10));
    }

    [Fact]
    public async Task Birim_kodlari_malzeme_sonra_hizmet_karti()
    {
        // M-100 is found as a material and H-200 on a service card. H-300, the unknown code and
        // the empty string are left out of the dictionary altogether.
        var b = await LogoYardimcilari.BirimKodlariAsync(f.Kaynak(), ["M-100", "H-200", "H-300", "YOK", ""], Ct);
        Assert.Equal(new Dictionary<string, string> { ["M-100"] = "ADET", ["H-200"] = "SAAT" }, b);
    }

    [Fact]
    public async Task Fis_guid_ve_numarasi()
    {
        // Record 1 gives its GUID as an upper-case string, and a missing record gives null.
        Assert.Equal("6F9619FF-8B86-D011-B42D-00C04FC964FF", await LogoYardimcilari.FisGuidAsync(f.Kaynak(), 1, Ct));
        Assert.Null(await LogoYardimcilari.FisGuidAsync(f.Kaynak(), 99, Ct));
        // Record 2's number is "00000002". For the missing record 99, the given fallback "verilen"
        // is returned.
        Assert.Equal("00000002", await LogoYardimcilari.FisNumarasiDbdenAsync(f.Kaynak(), 2, "verilen", NullLogger.Instance, Ct));
        Assert.Equal("verilen", await LogoYardimcilari.FisNumarasiDbdenAsync(f.Kaynak(), 99, "verilen", NullLogger.Instance, Ct));
    }

    [Fact]
    public async Task Konnektor_testi_yesil_yanlis_parolayla_kirmizi()
    {
        var d = Ortam.YeniVeriDizini();
        var a = new KonnektorAyarlari { Logo = f.Logo() };
        a.Logo.WriteDbServer = a.Logo.DbServer; a.Logo.WriteDbName = "LOGO"; a.Logo.WriteDbUser = "sa";
        a.Logo.RestUrl = f.Sunucu.RestUrl; a.Logo.RestClientId = "cid"; a.Logo.RestUser = "LOGO";
        a.Kaydet(Yollar.Ayar(d));
        // The write DB password is wrong here. The test expects each target to be reported
        // separately, so the read DB and REST still print OK while the whole command exits with 1.
        var s = new Sirlar { DbPassword = "Sql.Par1", WriteDbPassword = "yanlis", RestClientSecret = "csec", RestUserPassword = "Rest.Par2" };
        s.Kaydet(Yollar.Sirlar(d));
        var (kod, cikti) = await Ortam.Komut("", "test");
        Assert.Equal(1, kod);
        Assert.Contains("OK   Logo DB", cikti);
        Assert.Contains("HATA Yazma DB  : Login failed for user 'sa'.", cikti);
        Assert.Contains("OK   REST", cikti);

        s.WriteDbPassword = "Sql.Par1"; s.RestUserPassword = "yanlis";
        s.Kaydet(Yollar.Sirlar(d));
        (kod, cikti) = await Ortam.Komut("", "test");
        Assert.Equal(1, kod);
        Assert.Contains("OK   Yazma DB", cikti);
        // Once the write DB is fixed, a wrong REST user password shows as a 401 and still gives
        // exit 1.
        Assert.Contains("HATA REST      : 401", cikti);

        s.RestUserPassword = "Rest.Par2";
        s.Kaydet(Yollar.Sirlar(d));
        // Only when all three checks pass does "test" exit with 0.
        Assert.Equal(0, (await Ortam.Komut("", "test")).Kod);
    }
}
