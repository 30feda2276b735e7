/*
 * Handles the interactive command-line modes: Calistir picks a mode from the first argument, and
 * each mode works on files in the data directory. The setup wizard loads the stored settings and
 * secrets, asks about each value with the stored one as the default, then saves both files and
 * prints any configuration warnings. The pairing mode writes a pending pairing code into the
 * identity file for the service to use. The test and status modes only read the files: test runs a
 * connection check through IslemYurutucu, and status prints a summary. Each mode returns a process
 * exit code.
 */
using LogoConnector.Ayar;
using LogoProtocol;

namespace LogoConnector;

// Etkileşimli kurulum komutları: `LogoConnector.exe ayar|eslestir <kod>|test|durum`
// Servis sc.exe ile kurulur (deploy/connector-install.ps1).
public static class KurulumKomutlari {
    /// <summary>
    /// Matching ignores case, like the lowercasing in Calistir; the three help spellings have no
    /// case of their own and fall through to the default branch, which prints usage and returns 0.
    /// </summary>
    public static readonly HashSet<string> Komutlar = new(StringComparer.OrdinalIgnoreCase)
        { "ayar", "eslestir", "test", "durum", "yardim", "--help", "-h" };

    /// <summary>
    /// Needs at least one argument because it reads args[0]; the data directory is created first so
    /// the later Kaydet calls have somewhere to write.
    /// </summary>
    public static async Task<int> Calistir(string[] args) {
        var veri = Yollar.VeriDizini();
        Directory.CreateDirectory(veri);
        switch (args[0].ToLowerInvariant()) {
            case "ayar":     return Ayar(veri);
            // A missing code is passed as null, which Eslestir rejects with exit code 2.
            case "eslestir": return Eslestir(veri, args.Length > 1 ? args[1] : null);
            case "test":     return await Test(veri);
            case "durum":    return Durum(veri);
            default:         Kullanim(); return 0;
        }
    }

    private static void Kullanim() {
        Console.WriteLine("Alberen Logo Konnektörü " + Surum.Gosterim);
        Console.WriteLine("  LogoConnector.exe ayar             kurulum sihirbazı (relay, Logo DB/REST, parolalar)");
        Console.WriteLine("  LogoConnector.exe eslestir <kod>   HelpDesk'ten alınan eşleştirme kodunu kaydet");
        Console.WriteLine("  LogoConnector.exe test             Logo bağlantı testi");
        Console.WriteLine("  LogoConnector.exe durum            kimlik + ayar özeti");
        Console.WriteLine("Servis: deploy/connector-install.ps1 (sc.exe NorsatroLogoConnector)");
    }

    // ---- ayar: etkileşimli sihirbaz ----
    private static int Ayar(string dizin) {
        // Existing settings and secrets are loaded first so that pressing Enter at every prompt
        // keeps what is already stored.
        var ayarYolu = Yollar.Ayar(dizin);
        var sirlarYolu = Yollar.Sirlar(dizin);
        var a = KonnektorAyarlari.Yukle(ayarYolu);
        var s = Sirlar.Yukle(sirlarYolu);

        Console.WriteLine("Alberen Logo Konnektörü — kurulum (Enter = mevcut değeri koru)");
        Console.WriteLine();
        a.RelayUrl = Sor("Relay adresi", a.RelayUrl);
        // Sor never returns null, so Bosla is what turns a whitespace-only result into a null
        // name.
        a.Name     = Bosla(Sor("Bu konnektörün adı (panelde görünür)", a.Name ?? Environment.MachineName));
        a.ReadOnly = EvetHayir("Salt-okuma (Logo'ya yazma kapalı)", a.ReadOnly);
        Console.WriteLine();
        Console.WriteLine("— Logo veritabanı (okuma) —");
        // Sayi keeps asking until the value is in range: firm 1–999, period 1–99.
        a.Logo.FirmNumber   = Sayi("Firma no", a.Logo.FirmNumber, 1, 999);
        a.Logo.PeriodNumber = Sayi("Dönem no", a.Logo.PeriodNumber, 1, 99);
        a.Logo.DbServer     = Sor("SQL Server (örn. SRV\\LOGO)", a.Logo.DbServer);
        a.Logo.DbName       = Sor("Veritabanı adı", a.Logo.DbName);
        a.Logo.DbUser       = Sor("SQL kullanıcı (boş = Windows kimliği)", a.Logo.DbUser);
        // A blank SQL user means Windows authentication, so any stored password is dropped; with a
        // user, an empty password entry keeps the old one, so a password cannot be cleared here.
        if (!string.IsNullOrWhiteSpace(a.Logo.DbUser)) {
            var p = SorGizli("SQL parolası" + (string.IsNullOrEmpty(s.DbPassword) ? "" : " (Enter = koru)"));
            if (!string.IsNullOrEmpty(p)) s.DbPassword = p;
        } else s.DbPassword = null;
        Console.WriteLine();
        // The stored state is the default answer, and an empty write server or name defaults to
        // the read database's value.
        if (EvetHayir("Yazma için AYRI veritabanı var mı", a.Logo.WriteDbTanimli)) {
            a.Logo.WriteDbServer = Sor("Yazma SQL Server", string.IsNullOrEmpty(a.Logo.WriteDbServer) ? a.Logo.DbServer : a.Logo.WriteDbServer);
            a.Logo.WriteDbName   = Sor("Yazma veritabanı adı", string.IsNullOrEmpty(a.Logo.WriteDbName) ? a.Logo.DbName : a.Logo.WriteDbName);
            a.Logo.WriteDbUser   = Sor("Yazma SQL kullanıcı (boş = Windows kimliği)", a.Logo.WriteDbUser);
            if (!string.IsNullOrWhiteSpace(a.Logo.WriteDbUser)) {
                var p = SorGizli("Yazma SQL parolası" + (string.IsNullOrEmpty(s.WriteDbPassword) ? "" : " (Enter = koru)"));
                if (!string.IsNullOrEmpty(p)) s.WriteDbPassword = p;
            } else s.WriteDbPassword = null;
        } else {
            // Answering no clears all write fields to empty strings rather than null and removes
            // the write password.
            a.Logo.WriteDbServer = a.Logo.WriteDbName = a.Logo.WriteDbUser = "";
            s.WriteDbPassword = null;
        }
        Console.WriteLine();
        if (EvetHayir("Logo Object REST servisi kullanılacak mı (sipariş aktarımı REST ile)", a.Logo.RestTanimli)) {
            // When no address is stored, a local default is offered; the client secret and user
            // password follow the same Enter-keeps-old rule as the SQL password.
            a.Logo.RestUrl      = Sor("REST adresi", string.IsNullOrEmpty(a.Logo.RestUrl) ? "http://localhost:32001" : a.Logo.RestUrl);
            a.Logo.RestClientId = Sor("Client ID", a.Logo.RestClientId);
            var p = SorGizli("Client Secret" + (string.IsNullOrEmpty(s.RestClientSecret) ? "" : " (Enter = koru)"));
            if (!string.IsNullOrEmpty(p)) s.RestClientSecret = p;
            a.Logo.RestUser     = Sor("Logo kullanıcı adı", a.Logo.RestUser);
            var u = SorGizli("Logo kullanıcı parolası" + (string.IsNullOrEmpty(s.RestUserPassword) ? "" : " (Enter = koru)"));
            if (!string.IsNullOrEmpty(u)) s.RestUserPassword = u;
        } else {
            a.Logo.RestUrl = a.Logo.RestClientId = a.Logo.RestUser = "";
            s.RestClientSecret = s.RestUserPassword = null;
        }
        Console.WriteLine();
        Console.WriteLine("— Sipariş aktarımı (HelpDesk teklifini Logo satış siparişine yazma) —");
        Console.WriteLine("  db   = doğrudan veritabanına INSERT (yazma DB'si ya da okuma DB'si), rest = Logo Object REST,");
        Console.WriteLine("  boş  = otomatik (yazma DB'si tanımlıysa db, değilse REST tanımlıysa rest)");
        // Stored trimmed and lowercased; an empty value leaves the choice to automatic selection,
        // as the lines above explain.
        a.Logo.TransferMethod = Sor("Aktarım yöntemi (db / rest / boş)", a.Logo.TransferMethod).Trim().ToLowerInvariant();

        // Problems are only reported as warnings after saving; they never stop the files from
        // being written.
        var sorunlar = a.Sorunlar();
        a.Kaydet(ayarYolu);
        s.Kaydet(sirlarYolu);
        Console.WriteLine();
        Console.WriteLine("yazıldı: " + ayarYolu);
        Console.WriteLine("yazıldı: " + sirlarYolu + " (parolalar DPAPI ile korunuyor — bu makineye özgü)");
        foreach (var u in sorunlar) Console.WriteLine("  UYARI: " + u);
        Console.WriteLine("Sırada: `LogoConnector.exe test`, sonra HelpDesk'ten kod alıp `LogoConnector.exe eslestir <kod>`.");
        return 0;
    }

    // ---- eslestir: pairCode'u kimlik dosyasına kaydet; servis bir sonraki açılışta bunu yollar ----
    private static int Eslestir(string dizin, string? kod) {
        // The code must be non-blank and yield a non-null Nonce; otherwise usage is printed and
        // the exit code is 2.
        if (string.IsNullOrWhiteSpace(kod) || EslestirmeKodu.Nonce(kod) is null) {
            Console.Error.WriteLine("kullanım: LogoConnector.exe eslestir <ivmlg1....>  (HelpDesk → Ayarlar → Logo → Konnektör Bağla)");
            return 2;
        }
        var durumYolu = Yollar.Durum(dizin);
        var d = KonnektorDurumu.Yukle(durumYolu);
        // An identity that is already paired is left alone: the code is not stored and the exit
        // code is 3.
        if (d.Eslesmis) {
            Console.WriteLine("Bu konnektör zaten eşleşmiş (" + d.ConnectorId + "). Yeniden eşleştirmek için önce HelpDesk'te iptal edin,");
            Console.WriteLine("sonra " + durumYolu + " dosyasını silin ve komutu tekrar çalıştırın.");
            return 3;
        }
        // Kaydet also re-protects the current secret; an empty secret is written as a null
        // SecretProtected.
        d.PendingPairCode = kod.Trim();
        d.Kaydet(durumYolu);
        Console.WriteLine("Eşleştirme kodu kaydedildi. Servisi başlatın/yeniden başlatın: net start NorsatroLogoConnector");
        Console.WriteLine("Kod 15 dakika geçerli ve tek kullanımlıktır.");
        return 0;
    }

    // ---- test: connect + test_connection, sonucu bas, kapat ----
    private static async Task<int> Test(string dizin) {
        var a = KonnektorAyarlari.Yukle(Yollar.Ayar(dizin));
        var s = Sirlar.Yukle(Yollar.Sirlar(dizin));
        // Runs the same test_connection request the service would handle, with the system clock
        // and no cancellation.
        var y = new IslemYurutucu(a, s, TimeProvider.System);
        var cevap = await y.Calistir(new Zarf { T = "req", Id = "test", Op = "test_connection" }, CancellationToken.None);
        // Both false and null Ok count as failure, so the exit code is 1.
        if (cevap.Ok != true) { Console.Error.WriteLine("test çalışmadı: " + cevap.Err); return 1; }
        var r = System.Text.Json.JsonSerializer.Deserialize<BaglantiTesti>(cevap.Data!.Value, Tel.Json)!;
        Console.WriteLine((r.Db      ? "OK  " : "HATA") + " Logo DB   : " + r.DbMessage);
        if (r.WriteDb is { } wr) Console.WriteLine((wr ? "OK  " : "HATA") + " Yazma DB  : " + r.WriteDbMessage);
        if (r.Rest is { } rr)    Console.WriteLine((rr ? "OK  " : "HATA") + " REST      : " + (r.RestMessage ?? ""));
        // A null WriteDb or Rest means that check was not configured and counts as passing. For
        // example, Db true, WriteDb null and Rest false gives 1, while Db true with both null
        // gives 0.
        return r.Db && r.WriteDb != false && r.Rest != false ? 0 : 1;
    }

    // ---- durum: kimlik + ayar özeti ----
    private static int Durum(string dizin) {
        var ayar = KonnektorAyarlari.Yukle(Yollar.Ayar(dizin));
        var d = KonnektorDurumu.Yukle(Yollar.Durum(dizin));
        Console.WriteLine($"Sürüm         : {Surum.Gosterim} (protokol {Surum.Protokol})");
        Console.WriteLine("Veri dizini   : " + dizin);
        Console.WriteLine("Relay         : " + ayar.RelayUrl);
        // The enrolment time is shown in local time in the short general format.
        Console.WriteLine("Kimlik        : " + (d.Eslesmis ? $"{d.ConnectorId} (eşleşti {d.EnrolledUtc?.ToLocalTime():g})" : "EŞLEŞMEMİŞ"));
        if (!string.IsNullOrEmpty(d.PendingPairCode)) Console.WriteLine("Bekleyen kod  : var (servis başlayınca kullanılacak)");
        Console.WriteLine($"Logo DB       : {(ayar.Logo.DbTanimli ? ayar.Logo.DbServer + " / " + ayar.Logo.DbName + (!string.IsNullOrEmpty(ayar.Logo.DbUser) ? " (" + ayar.Logo.DbUser + ")" : " (Windows kimliği)") : "TANIMSIZ")}  firma {ayar.Logo.FirmPrefix} dönem {ayar.Logo.PeriodPrefix}");
        Console.WriteLine("Yazma DB      : " + (ayar.Logo.WriteDbTanimli ? ayar.Logo.WriteDbServer + " / " + ayar.Logo.WriteDbName : "okuma ile aynı"));
        Console.WriteLine("REST          : " + (ayar.Logo.RestTanimli ? ayar.Logo.RestUrl : "yok"));
        // Shows the method Sec resolves, or a missing notice when it returns null, and marks it
        // automatic when TransferMethod is empty.
        Console.WriteLine("Sipariş yazma : " + (YazmaYontemiKurali.Sec(ayar.Logo) ?? "TANIMSIZ (yazma DB'si ya da REST gerekli)") + (string.IsNullOrEmpty(ayar.Logo.TransferMethod) ? " (otomatik)" : ""));
        Console.WriteLine($"Salt-okuma    : {ayar.ReadOnly}   Kapalı işlemler: {(ayar.DisabledOps.Count == 0 ? "-" : string.Join(", ", ayar.DisabledOps))}");
        Console.WriteLine("Açık işlemler : " + string.Join(", ", IslemKurali.AcikIslemler(ayar)));
        foreach (var u in ayar.Sorunlar()) Console.WriteLine("UYARI         : " + u);
        Console.WriteLine();
        Console.WriteLine("Son işlem süreleri (servisin gördüğü, Logo sorgusu dahil):");
        // Reads the timing file the service keeps in the same data directory.
        Console.WriteLine(IslemSureleri.Metin(IslemSureleri.Yukle(Yollar.IslemSureleri(dizin))));
        return 0;
    }

    private static string Sor(string etiket, string? varsayilan) {
        Console.Write(etiket + (string.IsNullOrEmpty(varsayilan) ? "" : " [" + varsayilan + "]") + ": ");
        var g = Console.ReadLine();
        // Blank input returns the default, or an empty string if there is none; typed input is
        // trimmed.
        return string.IsNullOrWhiteSpace(g) ? (varsayilan ?? "") : g.Trim();
    }
    private static string? Bosla(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    private static int Sayi(string etiket, int varsayilan, int enAz, int enCok) {
        while (true) {
            // Input such as "abc" or 1000 for the firm number prints the range and asks again. If
            // the stored default is itself out of range (for example 0), Enter keeps failing until
            // a valid number is typed.
            if (int.TryParse(Sor(etiket, varsayilan.ToString()), out var n) && n >= enAz && n <= enCok) return n;
            Console.WriteLine($"  {enAz}–{enCok} arası bir sayı girin.");
        }
    }
    private static bool EvetHayir(string etiket, bool varsayilan) {
        var y = Sor(etiket + " (e/h)", varsayilan ? "e" : "h").ToLowerInvariant();
        // Any answer starting with e or y counts as yes and anything else as no; Enter returns the
        // current default's letter.
        return y.StartsWith('e') || y.StartsWith('y');
    }
    // parolayı ekranda göstermeden okur (PasswordBox'ın konsol karşılığı)
    private static string SorGizli(string etiket) {
        Console.Write(etiket + ": ");
        // Console.ReadKey cannot read redirected input, so in that case a whole line is read and
        // trimmed.
        if (Console.IsInputRedirected) return (Console.ReadLine() ?? "").Trim(); // yönlendirilmiş girdi: satır olarak oku
        var b = new System.Text.StringBuilder();
        while (true) {
            // intercept: true keeps the pressed key from being echoed to the screen.
            var k = Console.ReadKey(intercept: true);
            if (k.Key == ConsoleKey.Enter) { Console.WriteLine(); return b.ToString(); }
            // Backspace removes the last character if there is one, and other control keys are
            // ignored; unlike the redirected path, the result is not trimmed.
            if (k.Key == ConsoleKey.Backspace) { if (b.Length > 0) b.Length--; continue; }
            if (!char.IsControl(k.KeyChar)) b.Append(k.KeyChar);
        }
    }
}
