/*
 * Data model of an order document to be written: header fields, lines with their own discounts,
 * document-level discounts and totals. BelgeSurumu holds the version bounds that
 * SiparisBelgeKurallari.Dogrula enforces. It also gives the minimum version a currency needs.
 */
using System;
using System.Collections.Generic;

namespace Norsatro.LogoYazici;

public static class BelgeSurumu
{
    /// <summary>Bu yazıcının bildiği sürüm.</summary>
    public const int Gecerli = 2;

    /// <summary>En eski desteklenen sürüm.</summary>
    public const int Asgari = 1;

    /// <summary>
    /// A currency that ParaBirimiKodu knows needs version 2, while TRY or any unknown code needs 1.
    /// For example, "usd" gives 1, which is above 0, so version 2 is required.
    /// </summary>
    public static int Gerekli(string paraBirimi) =>
        LogoYardimcilari.ParaBirimiKodu(paraBirimi) > 0 ? 2 : 1;
}

public sealed class SiparisBelgesi
{
    /// <summary>
    /// Defaults to the current version. Dogrula rejects anything outside Asgari..Gecerli.
    /// </summary>
    public int Surum { get; set; } = BelgeSurumu.Gecerli;
    /// <summary>
    /// The empty default passes AnahtarGecerli. Any other value must be a GUID.
    /// </summary>
    public string Anahtar { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string ParaBirimi { get; set; } = "TRY";
    public DateTime Tarih { get; set; }
    public string? BelgeNo { get; set; }
    public string? OzelKod { get; set; }

    public string CariKodu { get; set; } = "";
    public string? SaticiKodu { get; set; }
    public string? ProjeKodu { get; set; }
    public string? OdemePlaniKodu { get; set; }

    /// <summary>
    /// Dogrula rejects more than SiparisBelgeKurallari.AzamiSatir (500) lines.
    /// </summary>
    public List<SiparisSatiri> Satirlar { get; set; } = new();
    public List<SiparisIskontosu> GenelIskontolar { get; set; } = new();

    public decimal GenelIskontoOrani { get; set; }
    public decimal GenelIskontoTutari { get; set; }

    /// <summary>
    /// Checked by LogoFisUyumu.KurSutunu during Dogrula.
    /// </summary>
    public string? KurTipi { get; set; }

    public string? NotMetni { get; set; }
    public string? Aciklama2 { get; set; }

    public short TevkifatPay1 { get; set; } = 5;
    public short TevkifatPay2 { get; set; } = 10;

    public SiparisToplamlari Toplamlar { get; set; } = new();
}

public sealed class SiparisIskontosu
{
    /// <summary>
    /// Defaults to "percent".
    /// </summary>
    public string Tur { get; set; } = "percent";
    public int Sira { get; set; }
    public decimal Oran { get; set; }
    public decimal Tutar { get; set; }
    public decimal HesaplananTutar { get; set; }
}

public sealed class SiparisSatiri
{
    public string MalzemeKodu { get; set; } = "";
    public int SiraNo { get; set; }
    public decimal Miktar { get; set; }
    public decimal BirimFiyat { get; set; }
    public decimal IskontoOrani { get; set; }
    public decimal IskontoTutari { get; set; }
    public List<SiparisIskontosu> Iskontolar { get; set; } = new();
    public decimal KdvOrani { get; set; }
    public decimal KdvTutari { get; set; }

    public decimal SatirToplamKdvHaric { get; set; }

    public decimal Brut { get; set; }

    public decimal GenelIskontoPayi { get; set; }

    public decimal ToplamIskonto { get; set; }

    public decimal KdvMatrahi { get; set; }

    public decimal HesaplananKdv { get; set; }
}

public sealed class SiparisToplamlari
{
    public decimal BrutToplam { get; set; }
    public decimal SatirIskontolari { get; set; }
    public decimal SatirIskontoSonrasi { get; set; }
    public decimal GenelIskonto { get; set; }
    public decimal ToplamIskontolar { get; set; }
    public decimal KdvMatrahi { get; set; }
    public decimal ToplamKdv { get; set; }
    public decimal Net { get; set; }
}
