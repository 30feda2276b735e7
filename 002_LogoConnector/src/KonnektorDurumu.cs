using System.Text.Json.Serialization;
using LogoConnector.Ayar;

namespace LogoConnector;

// Çalışma zamanında kendi yazdığı dosya (ayar dizininde): kimlik + parola
public sealed class KonnektorDurumu {
    public string?         ConnectorId       { get; set; }
    // geriye dönük uyum: eski dosyalarda duz metin olurdu — Yukle secret_protected'a tasir
    public string?         SecretProtected   { get; set; }
    /// <summary>
    /// Never serialized; it is filled from SecretProtected on load and turned back into
    /// SecretProtected by Kaydet, so plain text never reaches the file.
    /// </summary>
    [JsonIgnore] public string? Secret       { get; set; }
    public DateTimeOffset? EnrolledUtc       { get; set; }
    public string?         PendingPairCode   { get; set; }
    public DateTimeOffset? SonBaglantiUtc    { get; set; }
    public string?         SonHata           { get; set; }
    public DateTimeOffset? SonHataUtc        { get; set; }

    [JsonIgnore] public bool Eslesmis => !string.IsNullOrEmpty(ConnectorId) && !string.IsNullOrEmpty(Secret);
    private bool okunamadi; // dosya var ama okunamadi: varsayilan onun yerine yazilmaz

    // hem GUI hem servis ayni dosyayi yazabilir: okuma-degistirme-yazma
    public static void Guncelle(string yol, Action<KonnektorDurumu> degistir) {
        var d = Yukle(yol);
        if (d.okunamadi) return; // kilitli / yarim yazilmis dosya: kimligi silmesin, sonraki guncellemede tekrar okunur
        degistir(d);
        d.Kaydet(yol);
    }

    public static KonnektorDurumu Yukle(string yol) {
        if (!File.Exists(yol))
            return new KonnektorDurumu();
        string json;
        try {
            json = File.ReadAllText(yol);
        } catch (IOException) {
            return new KonnektorDurumu { okunamadi = true }; // servis ve GUI ayni anda okuma/yazma arasi: varsayilan, sonraki turda tekrar okunur
        }
        KonnektorDurumu d;
        try {
            d = System.Text.Json.JsonSerializer.Deserialize<KonnektorDurumu>(json, Yollar.Json) ?? new KonnektorDurumu();
        } catch (System.Text.Json.JsonException) {
            // yarim yazilmis / elle bozulmus dosya: baglanti sonsuza kadar durmasin (kimlik yeniden eslestirmeyle kurulur)
            return new KonnektorDurumu { okunamadi = true };
        }
        // A protected value takes precedence; the plain-text path is tried only when
        // SecretProtected is absent or empty.
        if (!string.IsNullOrEmpty(d.SecretProtected))
            d.Secret = SirDeposu.Coz(d.SecretProtected);
        else {
            // geriye donuk uyum: eski surum duz metin `secret` alanini yazardi — DPAPI'a tasi ve dosyayi gecir
            EskiKimlik? eski = null;
            try {
                // The same text is parsed a second time against the old shape, because Secret is
                // JsonIgnore'd on this type and so the legacy field is not bound.
                eski = System.Text.Json.JsonSerializer.Deserialize<EskiKimlik>(json, Yollar.Json);
            } catch (System.Text.Json.JsonException) { /* bozuk: Eskisi yok */ }
            if (!string.IsNullOrEmpty(eski?.Secret)) {
                d.Secret = eski.Secret;
                // Writing back at once moves the old plain value into SecretProtected, so the next
                // load takes the protected branch.
                d.Kaydet(yol);
            }
        }
        return d;
    }
    // `secret` yalnizca eski surumden kalma okuma icin — KonnektorDurumu artik yazmiyor
    private sealed class EskiKimlik { public string? Secret { get; set; } }

    public void Kaydet(string yol) {
        // An empty or null Secret clears SecretProtected, so saving an unpaired state removes any
        // stored secret.
        SecretProtected = string.IsNullOrEmpty(Secret) ? null : SirDeposu.Koru(Secret);
        Yollar.AtomikYaz(yol, System.Text.Json.JsonSerializer.Serialize(this, Yollar.Json));
    }
}
