/*
 * Checks a SiparisBelgesi before it is written and throws LogoYazmaHatasi at the first failure.
 * The order is: version range, key format, exchange-rate type, then line count. Version and key
 * errors carry kural: false, marking a malformed request. The line limit is thrown as a rule
 * violation.
 */
using System;

namespace Norsatro.LogoYazici;

public static class SiparisBelgeKurallari
{
    public const int AzamiSatir = 500;

    /// <summary>
    /// An empty or whitespace key passes. Otherwise the trimmed key must be a hyphenated GUID ("D"
    /// format).
    /// </summary>
    public static bool AnahtarGecerli(string? anahtar) =>
        string.IsNullOrWhiteSpace(anahtar) || Guid.TryParseExact(anahtar.Trim(), "D", out _);

    public static void Dogrula(SiparisBelgesi belge)
    {
        if (belge.Surum > BelgeSurumu.Gecerli)
            throw new LogoYazmaHatasi(YazmaHataKodu.Surum,
                $"Sipariş belgesi sürümü {belge.Surum} bu yazıcıda ({BelgeSurumu.Gecerli}) tanınmıyor; Logo Konnektör güncellenmeli.",
                kural: false);
        if (belge.Surum < BelgeSurumu.Asgari)
            throw new LogoYazmaHatasi(YazmaHataKodu.Surum,
                $"Sipariş belgesi sürümü {belge.Surum} artık desteklenmiyor (en az {BelgeSurumu.Asgari}); HelpDesk güncellenmeli.",
                kural: false);

        if (!AnahtarGecerli(belge.Anahtar))
            throw new LogoYazmaHatasi(YazmaHataKodu.KuralIhlali,
                "Sipariş belgesi anahtarı GUID biçiminde değil ('" + Kisalt(belge.Anahtar) + "'); belge HelpDesk'in kurucusundan gelmemiş.",
                kural: false);

        // Called only for its check: the return value is discarded, and any exception it throws
        // propagates.
        LogoFisUyumu.KurSutunu(belge.KurTipi);

        if (belge.Satirlar.Count > AzamiSatir)
            throw new LogoYazmaHatasi(YazmaHataKodu.KuralIhlali,
                $"Tek fişte en fazla {AzamiSatir} kalem gönderilebilir (belgede {belge.Satirlar.Count}). Teklifi dokümanlara bölün.");
    }

    /// <summary>
    /// Cuts the value to 40 characters plus "…" so the error message stays short. Null gives "".
    /// </summary>
    private static string Kisalt(string? s) => s is { Length: > 40 } ? s[..40] + "…" : s ?? "";
}
