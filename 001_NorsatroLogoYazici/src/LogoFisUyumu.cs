using System;

namespace Norsatro.LogoYazici;

/// <summary>Logo'nun tarih ve kur sütunu kodlamaları.</summary>
public static class LogoFisUyumu
{
    /// <summary>İşlem tarihindeki efektif kur, en son yayımlanan kurun tarihi (yoksa null) ve o kur.</summary>
    public sealed record KurBilgisi(decimal Kur, DateTime? SonKurTarihi, decimal SonKur);

    /// <summary>Logo DATE_ tamsayısı: yıl × 65536 + ay × 256 + gün.</summary>
    public static int LogoTarihi(DateTime tarih) => tarih.Year * 65536 + tarih.Month * 256 + tarih.Day;

    public static DateTime LogoTarihiCoz(int deger) => new(deger / 65536, deger / 256 % 256, deger % 256);

    /// <summary>
    /// LG_EXCHANGE RATES sütunu: buying 1, selling 2, effective_buying 3, effective_selling 4; tip
    /// yoksa 1. Bilinmeyen tip LogoYazmaHatasi (KuralIhlali, kural: false) atar.
    /// </summary>
    public static int KurSutunu(string? kurTipi) => kurTipi?.Trim().ToLowerInvariant() switch
    {
        null or "" or "buying" => 1,
        "selling" => 2,
        "effective_buying" => 3,
        "effective_selling" => 4,
        _ => throw new LogoYazmaHatasi(YazmaHataKodu.KuralIhlali, $"Kur tipi '{kurTipi}' tanınmıyor.", kural: false),
    };
}
