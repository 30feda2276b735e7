/*
 * These are unit tests for the Norsatro.LogoYazici helpers: currency codes and the document
 * version they require, HTML stripping, packed Logo dates, and the order in which an order
 * document's checks fail.
 */
using Norsatro.LogoYazici;

public class KutuphaneTestleri
{
    [Fact]
    public void ParaBirimiKodu_ve_gereken_surum()
    {
        // The currency name is trimmed and matched regardless of case, so " eur " gives 20, while
        // TRY and null both give 0. A foreign currency needs document version 2 and TRY needs
        // version 1.
        Assert.Equal(20, LogoYardimcilari.ParaBirimiKodu(" eur "));
        Assert.Equal(0, LogoYardimcilari.ParaBirimiKodu("TRY"));
        Assert.Equal(0, LogoYardimcilari.ParaBirimiKodu(null));
        Assert.Equal(2, BelgeSurumu.Gerekli("usd"));
        Assert.Equal(1, BelgeSurumu.Gerekli("TRY"));
    }

    [Fact]
    public void HtmlTemizle_yalniz_etiketleri_atar()
    {
        // Only tags are removed. Entities such as &amp; stay and the result is trimmed, and a
        // result left empty (from "<br/>") becomes null.
        Assert.Equal("a &amp; b", LogoYardimcilari.HtmlTemizle("<p>a &amp; <b>b</b></p> "));
        Assert.Null(LogoYardimcilari.HtmlTemizle("<br/>"));
        Assert.Null(LogoYardimcilari.HtmlTemizle(null));
    }

    [Fact]
    public void LogoTarihi_gidip_gelir()
    {
        // The date is packed as year*65536 + month*256 + day, so 15 March 2026 gives 132775936 +
        // 768 + 15 = 132776719. The time of day is dropped, and decoding returns midnight.
        Assert.Equal(2026 * 65536 + 3 * 256 + 15, LogoFisUyumu.LogoTarihi(new DateTime(2026, 3, 15, 14, 0, 0)));
        Assert.Equal(new DateTime(2026, 3, 15), LogoFisUyumu.LogoTarihiCoz(2026 * 65536 + 3 * 256 + 15));
    }

    /// <summary>
    /// Builds a document that passes validation: a fresh GUID key and the requested number of
    /// lines, numbered from 1.
    /// </summary>
    private static SiparisBelgesi Belge(int satir = 1) => new()
    {
        Anahtar = Guid.NewGuid().ToString(),
        Satirlar = Enumerable.Range(1, satir).Select(i => new SiparisSatiri { SiraNo = i }).ToList(),
    };

    [Fact]
    public void Dogrula_kontrolleri_sirasiyla()
    {
        // 500 lines still pass, and the next document shows that 501 lines fail. KurSutunu maps
        // "Effective_Selling" to 4 and null to 1.
        SiparisBelgeKurallari.Dogrula(Belge(500));
        Assert.Equal(4, LogoFisUyumu.KurSutunu("Effective_Selling"));
        Assert.Equal(1, LogoFisUyumu.KurSutunu(null));

        void Hata(SiparisBelgesi b, string kod, bool kural)
        {
            var e = Assert.Throws<LogoYazmaHatasi>(() => SiparisBelgeKurallari.Dogrula(b));
            Assert.Equal((kod, kural), (e.Kod, e.Kural));
        }
        // Her belge sonraki kontrolleri de bozar: önce gelen kontrol kazanır.
        Hata(new SiparisBelgesi { Surum = 3, Anahtar = "x", KurTipi = "?" }, YazmaHataKodu.Surum, false);
        Hata(new SiparisBelgesi { Surum = 0 }, YazmaHataKodu.Surum, false);
        // A key wrapped in braces fails as a rule violation with Kural false.
        Hata(new SiparisBelgesi { Anahtar = "{" + Guid.NewGuid() + "}", KurTipi = "?" }, YazmaHataKodu.KuralIhlali, false);
        var b = Belge(501);
        b.KurTipi = "spot";
        // With KurTipi "spot", 501 lines still fail with Kural false. The check that reports Kural
        // true only shows up when KurTipi is left unset, on the next line.
        Hata(b, YazmaHataKodu.KuralIhlali, false);
        Hata(Belge(501), YazmaHataKodu.KuralIhlali, true);
    }
}
