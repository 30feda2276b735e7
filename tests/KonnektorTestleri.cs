/*
 * These tests run the connector's setup commands through Ortam.Komut, each with a new data
 * directory, and check the exit code, the printed text and the files the commands leave behind.
 * They also check the pure rules directly: which write method is chosen, which operations stay
 * enabled, how an old state file is migrated, and the reconnect backoff.
 */
using LogoConnector;
using LogoConnector.Ayar;

public class KonnektorTestleri
{
    [Fact]
    public async Task Ayar_sihirbazi_yazar_durum_geri_okur()
    {
        // YeniVeriDizini points LOGOCONNECTOR_DATA at a new temp directory, so the later Komut
        // calls and the Yollar paths built from d use the same place; it has to run before the
        // commands.
        var d = Ortam.YeniVeriDizini();
        // relay, ad, salt-okuma, firma, dönem, sunucu, db, kullanıcı, parola, ayrı yazma DB'si (e),
        // sunucu, db, kullanıcı, parola, REST (e), adres, client, secret, kullanıcı, parola, yöntem
        var girdi = "ws://relay/baglan\nkasa\nh\n9\n1\nSRV\nLOGO\nsa\nokuPar1\ne\n\nLOGOW\nyaz\nyazPar2\n" +
                    "e\n\ncid\nsecPar3\nLOGO\nusrPar4\nREST \n";
        var (kod, cikti) = await Ortam.Komut(girdi, "ayar");
        Assert.Equal(0, kod);
        Assert.DoesNotContain("UYARI", cikti);

        var dosya = File.ReadAllText(Yollar.Sirlar(d));
        // None of the four passwords may appear verbatim in the secrets file, yet Sirlar.Yukle
        // must still return all of them, so the file holds them only in a form that Yukle turns
        // back.
        foreach (var p in new[] { "okuPar1", "yazPar2", "secPar3", "usrPar4" }) Assert.DoesNotContain(p, dosya);
        var s = Sirlar.Yukle(Yollar.Sirlar(d));
        Assert.Equal(("okuPar1", "yazPar2", "secPar3", "usrPar4"), (s.DbPassword, s.WriteDbPassword, s.RestClientSecret, s.RestUserPassword));

        (kod, cikti) = await Ortam.Komut("", "durum");
        Assert.Equal(0, kod);
        // Firm 9 and period 1 are printed zero-padded, as "009" and "01".
        Assert.Contains("SRV / LOGO (sa)  firma 009 dönem 01", cikti);
        Assert.Contains("Yazma DB      : SRV / LOGOW", cikti);
        Assert.Contains("REST          : http://localhost:32001", cikti);
        Assert.Contains("Sipariş yazma : rest", cikti);
        // Setup alone does not pair the connector, so durum still reports it as unpaired.
        Assert.Contains("EŞLEŞMEMİŞ", cikti);
    }

    [Fact]
    public async Task Eslestir_kodu_saklar_kotu_kod_2_eslesmis_3()
    {
        var d = Ortam.YeniVeriDizini();
        // A code without the expected prefix ("abc") and a missing argument both exit with 2, and
        // neither may create the state file.
        Assert.Equal(2, (await Ortam.Komut("", "eslestir", "abc")).Kod);
        Assert.Equal(2, (await Ortam.Komut("", "eslestir")).Kod);
        Assert.False(File.Exists(Yollar.Durum(d)));

        // Surrounding spaces are trimmed before the code is stored as the pending pair code, and
        // the command exits with 0.
        Assert.Equal(0, (await Ortam.Komut("", "eslestir", " ivmlg1.n0nce ")).Kod);
        Assert.Equal("ivmlg1.n0nce", KonnektorDurumu.Yukle(Yollar.Durum(d)).PendingPairCode);

        KonnektorDurumu.Guncelle(Yollar.Durum(d), k => { k.ConnectorId = "c1"; k.Secret = "s1"; });
        // servis kilitli dosyayı güncelleyemezse kimliği silmez
        using (File.Open(Yollar.Durum(d), FileMode.Open, FileAccess.Read, FileShare.None))
            KonnektorDurumu.Guncelle(Yollar.Durum(d), k => k.SonHata = "x");
        // The identity c1/s1 survived the locked update, so a new code is refused with exit 3,
        // which means the connector is already paired.
        Assert.Equal(3, (await Ortam.Komut("", "eslestir", "ivmlg1.baska")).Kod);
    }

    [Fact]
    public async Task Test_olmayan_sunucuda_1_ve_HATA()
    {
        var d = Ortam.YeniVeriDizini();
        new KonnektorAyarlari { Logo = { DbServer = "127.0.0.1,1", DbName = "LOGO", DbUser = "sa" } }.Kaydet(Yollar.Ayar(d));
        var (kod, cikti) = await Ortam.Komut("", "test");
        Assert.Equal(1, kod);
        Assert.StartsWith("HATA Logo DB", cikti);
    }

    [Fact]
    public void Yazma_yontemi_kurali()
    {
        // Only a REST URL is set here, so "rest" is the choice. Adding a write DB server and name
        // switches it to "db". An explicit TransferMethod of "rest" then wins over that. With
        // nothing configured, or with an unknown method such as "ftp", the result is null.
        var l = new LogoAyarlari { RestUrl = "http://r" };
        Assert.Equal("rest", YazmaYontemiKurali.Sec(l));
        l.WriteDbServer = "S"; l.WriteDbName = "W";
        Assert.Equal("db", YazmaYontemiKurali.Sec(l));
        l.TransferMethod = "rest";
        Assert.Equal("rest", YazmaYontemiKurali.Sec(l));
        Assert.Null(YazmaYontemiKurali.Sec(new LogoAyarlari()));
        Assert.Null(YazmaYontemiKurali.Sec(new LogoAyarlari { RestUrl = "http://r", TransferMethod = "ftp" }));
    }

    [Fact]
    public void Islem_kurali_kapali_islemleri_dusurur()
    {
        // With ReadOnly, only test_connection remains. DisabledOps is matched regardless of case,
        // so "TEST_CONNECTION" removes it and leaves an empty list.
        Assert.Equal(["test_connection"], IslemKurali.AcikIslemler(new KonnektorAyarlari { ReadOnly = true }));
        Assert.Empty(IslemKurali.AcikIslemler(new KonnektorAyarlari { DisabledOps = ["TEST_CONNECTION"] }));
    }

    [Fact]
    public void Durum_eski_duz_secreti_korumaya_tasir()
    {
        // This is a state file in the old format, with the secret in plain text under "secret".
        // Loading it rewrites the file with "secret_protected" in place of the plain value, and a
        // second load still returns the original secret.
        var yol = Yollar.Durum(Ortam.YeniVeriDizini());
        File.WriteAllText(yol, """{"connector_id":"c1","secret":"eskiSir"}""");
        var d = KonnektorDurumu.Yukle(yol);
        Assert.True(d.Eslesmis);
        var dosya = File.ReadAllText(yol);
        Assert.DoesNotContain("eskiSir", dosya);
        Assert.Contains("secret_protected", dosya);
        Assert.Equal("eskiSir", KonnektorDurumu.Yukle(yol).Secret);
    }
}

public class GeriCekilmeTestleri
{
    [Fact]
    public void Ikiye_katlar_30_saniyede_kalir()
    {
        // Starting from zero, each Sonraki doubles the delay and caps it at 30 s: 1, 2, 4, 8, 16,
        // 30, 30. After the loop t is 30 s, and Jitterli must return a value between t and t plus
        // 1 s.
        var t = TimeSpan.Zero;
        var dizi = Enumerable.Range(0, 7).Select(_ => (t = GeriCekilme.Sonraki(t)).TotalSeconds).ToArray();
        Assert.Equal([1, 2, 4, 8, 16, 30, 30], dizi);
        Assert.InRange(GeriCekilme.Jitterli(t), t, t + TimeSpan.FromSeconds(1));
    }
}
