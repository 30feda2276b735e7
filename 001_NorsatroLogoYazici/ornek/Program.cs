// Kütüphanenin örneği: Logo bağlantısını konnektörün ayarlarından (LogoConnector ayar) ve kendi
// ILogoBaglantiKaynagi'sından alır, her işi çalıştırıp sonucunu basar.
using System.Globalization;
using LogoConnector;
using LogoConnector.Ayar;
using Microsoft.Extensions.Logging.Abstractions;
using Norsatro.LogoYazici;

// At least five arguments are needed; the sixth, the rate type, may be left out, and any shorter
// call prints the usage line and exits with code 2.
if (args.Length < 5)
{
    Console.Error.WriteLine("kullanım: ornek <yyyy-MM-dd> <döviz> <malzeme,kodları> <fiş ref> <html> [kur tipi]");
    return 2;
}
var veri = Yollar.VeriDizini();
// The connection source is built from the connector's own ayar.json and sirlar.json in the data
// directory, so the example reads the same Logo settings and passwords as the installed connector;
// passwords that cannot be decrypted on this machine arrive as null.
var kaynak = new LogoBaglantiKaynagi(KonnektorAyarlari.Yukle(Yollar.Ayar(veri)).Logo, Sirlar.Yukle(Yollar.Sirlar(veri)));
var log = NullLogger.Instance;
var ct = CancellationToken.None;
// Only the exact yyyy-MM-dd form is accepted; anything else throws FormatException, which is not
// caught here, just as int.Parse below throws on a non-numeric reference.
var tarih = DateTime.ParseExact(args[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
var doviz = args[1];
var kodlar = args[2].Split(',');
var fisRef = int.Parse(args[3]);
// When no rate has been published, SonKurTarihi is null and the interpolation prints an empty
// date.
string Kur(LogoFisUyumu.KurBilgisi k) => $"{k.Kur} (en son yayımlanan: {k.SonKurTarihi:yyyy-MM-dd} {k.SonKur})";

Console.WriteLine($"Para birimi kodu : {doviz} = {LogoYardimcilari.ParaBirimiKodu(doviz)}, gereken belge sürümü {BelgeSurumu.Gerekli(doviz)}");
await using (var c = await kaynak.OkumaAcAsync(ct))
    Console.WriteLine($"Raporlama dövizi : {await LogoYardimcilari.RaporlamaDoviziAsync(c, kaynak.FirmaOneki, null, log, ct)}, " +
                      $"{tarih:yyyy-MM-dd} kuru {await LogoYardimcilari.RaporlamaKuruAsync(kaynak, tarih, 1, log, ct)}");
Console.WriteLine($"{doviz} kuru         : " +
    Kur(await LogoYardimcilari.GunlukKurAsync(kaynak, (short)LogoYardimcilari.ParaBirimiKodu(doviz), tarih, 1, log, ct)));
foreach (var (k, birim) in await LogoYardimcilari.BirimKodlariAsync(kaynak, kodlar, ct))
    Console.WriteLine($"Ana birim        : {k} = {birim}");
Console.WriteLine($"Fiş {fisRef}            : GUID {await LogoYardimcilari.FisGuidAsync(kaynak, fisRef, ct) ?? "yok"}, " +
                  $"numara {await LogoYardimcilari.FisNumarasiDbdenAsync(kaynak, fisRef, "(verilen)", log, ct)}");
Console.WriteLine($"HTML'siz         : {LogoYardimcilari.HtmlTemizle(args[4]) ?? "(boş)"}");

// One order line per material code, numbered from 1 with quantity 1; KurTipi is null when the
// sixth argument is absent.
var belge = new SiparisBelgesi
{
    Surum = BelgeSurumu.Gerekli(doviz), Anahtar = Guid.NewGuid().ToString(), ParaBirimi = doviz, Tarih = tarih,
    KurTipi = args.ElementAtOrDefault(5), Satirlar = kodlar.Select((k, i) => new SiparisSatiri { MalzemeKodu = k, SiraNo = i + 1, Miktar = 1 }).ToList(),
};
// A rule failure reported as LogoYazmaHatasi is printed and the program still exits with 0; other
// exceptions are not caught.
try
{
    SiparisBelgeKurallari.Dogrula(belge);
    Console.WriteLine("Belge            : geçerli");
}
catch (LogoYazmaHatasi e)
{
    Console.WriteLine($"Belge            : {e.Kod} (kural: {e.Kural}) {e.Message}");
}
return 0;
