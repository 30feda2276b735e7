/*
 * Finds the connector's data directory and its JSON files, and loads and saves the settings and
 * the passwords. All files use the snake_case options in Yollar.Json and are written through
 * AtomikYaz, which writes a temporary file beside the target and then moves it over the target in
 * one step. A missing settings or secrets file loads as defaults. Passwords are decrypted with
 * DPAPI right after loading and encrypted again only inside Kaydet, so a Sirlar object in memory
 * holds plain text while the file holds base64 of protected bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LogoConnector.Ayar;

public static class Yollar {
    // LOGOCONNECTOR_DATA başka bir dizini gösterir (denemeler ve testler için)
    public static string VeriDizini() =>
        Environment.GetEnvironmentVariable("LOGOCONNECTOR_DATA") is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorsatroLogoConnector");
    public static string Ayar(string dizin)          => Path.Combine(dizin, "ayar.json");
    public static string Sirlar(string dizin)        => Path.Combine(dizin, "sirlar.json");
    public static string Durum(string dizin)         => Path.Combine(dizin, "durum.json");
    public static string IslemSureleri(string dizin) => Path.Combine(dizin, "islem_sureleri.json");

    /// <summary>
    /// Names map as RelayUrl to relay_url and DisabledOps to disabled_ops; the same options serve
    /// the settings, secrets, state and timing files.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };

    // servis ve komutlar ayni dosyalari yazar: once gecici dosya, sonra tek adimda yerine tasi
    public static void AtomikYaz(string yol, string icerik) {
        // The random suffix keeps two writers from sharing a temporary file, and keeping it in the
        // target's folder lets the move replace the target directly.
        var gecici = yol + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(gecici, icerik);
        File.Move(gecici, yol, overwrite: true);
    }
}

public sealed class KonnektorAyarlari {
    public string       RelayUrl    { get; set; } = "";
    public string?      Name        { get; set; }
    public bool         ReadOnly    { get; set; }
    public List<string> DisabledOps { get; set; } = new();
    public LogoAyarlari Logo        { get; set; } = new();

    // konnektorun calismasini engelleyenler: sihirbaz uyarir, durum listeler
    public List<string> Sorunlar() {
        var l = new List<string>();
        if (string.IsNullOrWhiteSpace(RelayUrl)) l.Add("Relay adresi yok.");
        if (!Logo.DbTanimli) l.Add("Logo veritabanı (sunucu ve veritabanı adı) tanımlı değil.");
        // The comparison is exact and case-sensitive, so "DB" is reported as unknown; an empty
        // method is allowed.
        if (Logo.TransferMethod is not ("" or "db" or "rest")) l.Add($"Bilinmeyen aktarım yöntemi '{Logo.TransferMethod}' (db / rest / boş).");
        if (Logo.TransferMethod == "rest" && !Logo.RestTanimli) l.Add("Aktarım yöntemi rest, ama REST tanımlı değil.");
        return l;
    }

    /// <summary>
    /// A missing file or a JSON null gives defaults, but malformed JSON throws JsonException.
    /// </summary>
    public static KonnektorAyarlari Yukle(string yol) =>
        File.Exists(yol) ? JsonSerializer.Deserialize<KonnektorAyarlari>(File.ReadAllText(yol), Yollar.Json) ?? new() : new();
    public void Kaydet(string yol) => Yollar.AtomikYaz(yol, JsonSerializer.Serialize(this, Yollar.Json));
}

public sealed class LogoAyarlari {
    public int    FirmNumber     { get; set; } = 1;
    public int    PeriodNumber   { get; set; } = 1;
    public string DbServer       { get; set; } = "";
    public string DbName         { get; set; } = "";
    public string DbUser         { get; set; } = "";
    public string WriteDbServer  { get; set; } = "";
    public string WriteDbName    { get; set; } = "";
    public string WriteDbUser    { get; set; } = "";
    public string RestUrl        { get; set; } = "";
    public string RestClientId   { get; set; } = "";
    public string RestUser       { get; set; } = "";
    public string TransferMethod { get; set; } = "";

    [JsonIgnore] public bool DbTanimli      => !string.IsNullOrWhiteSpace(DbServer) && !string.IsNullOrWhiteSpace(DbName);
    [JsonIgnore] public bool WriteDbTanimli => !string.IsNullOrWhiteSpace(WriteDbServer) && !string.IsNullOrWhiteSpace(WriteDbName);
    [JsonIgnore] public bool RestTanimli    => !string.IsNullOrWhiteSpace(RestUrl);
    /// <summary>
    /// FirmNumber 12 gives "012" and PeriodNumber 3 gives "03"; JsonIgnore keeps these derived
    /// values out of ayar.json.
    /// </summary>
    [JsonIgnore] public string FirmPrefix   => FirmNumber.ToString("000");
    [JsonIgnore] public string PeriodPrefix => PeriodNumber.ToString("00");
}

// parolalar: diskte her deger SirDeposu ile korunur, duz metin yazilmaz
public sealed class Sirlar {
    public string? DbPassword       { get; set; }
    public string? WriteDbPassword  { get; set; }
    public string? RestClientSecret { get; set; }
    public string? RestUserPassword { get; set; }

    /// <summary>
    /// Returns a new Sirlar and leaves this one unchanged; null or empty values stay null and are
    /// never passed to f, so empty passwords are neither encrypted nor decrypted.
    /// </summary>
    private Sirlar Donustur(Func<string, string?> f) {
        string? D(string? v) => string.IsNullOrEmpty(v) ? null : f(v);
        return new() { DbPassword = D(DbPassword), WriteDbPassword = D(WriteDbPassword),
            RestClientSecret = D(RestClientSecret), RestUserPassword = D(RestUserPassword) };
    }
    public static Sirlar Yukle(string yol) =>
        File.Exists(yol) ? (JsonSerializer.Deserialize<Sirlar>(File.ReadAllText(yol), Yollar.Json) ?? new()).Donustur(SirDeposu.Coz) : new();
    public void Kaydet(string yol) => Yollar.AtomikYaz(yol, JsonSerializer.Serialize(Donustur(SirDeposu.Koru), Yollar.Json));
}

// DPAPI, makine kapsami: deger yalniz bu makinede cozulur
public static class SirDeposu {
    /// <summary>
    /// No extra entropy is passed, so Coz must pass null as well.
    /// </summary>
    public static string Koru(string duz) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(duz), null, DataProtectionScope.LocalMachine));

    // cozulemeyen (bozuk, baska makineden) deger: null
    public static string? Coz(string korunmus) {
        try {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(korunmus), null, DataProtectionScope.LocalMachine));
        } catch (Exception e) when (e is CryptographicException or FormatException) {
            return null;
        }
    }
}
