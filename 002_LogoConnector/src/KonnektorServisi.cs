/*
 * Keeps the connector attached to the relay in an endless loop. Each round reloads settings,
 * secrets and pairing state from disk, so edited files take effect at the next connection, sends a
 * hello envelope, stores the identity handed out on first pairing, then answers requests until the
 * relay closes. Failures are recorded in the state file and followed by a jittered delay from
 * GeriCekilme.
 */
using System.Net.WebSockets;
using System.Text.Json;
using LogoConnector.Ayar;
using LogoProtocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LogoConnector;

// Servis: relay'e baglanir, bekleyen kodla eslesir ya da kimligiyle tanitir, istekleri yanitlar
public sealed class KonnektorServisi(string veri, ILogger<KonnektorServisi> log) : BackgroundService {
    protected override async Task ExecuteAsync(CancellationToken ct) {
        Directory.CreateDirectory(veri);
        var durumYolu = Yollar.Durum(veri);
        // Reset to zero after an accepted hello, so the backoff starts over after every good
        // connection.
        var bekle = TimeSpan.Zero;
        while (true) {
            var ayar = KonnektorAyarlari.Yukle(Yollar.Ayar(veri));
            var sirlar = Sirlar.Yukle(Yollar.Sirlar(veri));
            var d = KonnektorDurumu.Yukle(durumYolu);
            try {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(ayar.RelayUrl), ct);
                KonnektorDurumu.Guncelle(durumYolu, x => x.SonBaglantiUtc = DateTimeOffset.UtcNow);
                // A paired connector sends its id and secret and no pair code; an unpaired one
                // sends only the pending pair code.
                var selam = new Selam(ayar.Name ?? Environment.MachineName, Surum.Gosterim, Surum.Protokol,
                    IslemKurali.AcikIslemler(ayar), d.Eslesmis ? null : d.PendingPairCode,
                    d.Eslesmis ? d.ConnectorId : null, d.Eslesmis ? d.Secret : null);
                await WebSocketTel.Gonder(ws, new Zarf { T = "hello", Data = JsonSerializer.SerializeToElement(selam, Tel.Json) }, ct);
                // A close before the answer becomes a WebSocketException, which the catch below
                // turns into a recorded error and a backoff.
                var cevap = await WebSocketTel.Al(ws, ct) ?? throw new WebSocketException("relay bağlantıyı kapattı");
                if (cevap.Ok != true) {
                    log.LogWarning("Relay reddetti: {Hata}", cevap.Err);
                    KonnektorDurumu.Guncelle(durumYolu, x => { x.SonHata = "relay reddetti: " + cevap.Err; x.SonHataUtc = DateTimeOffset.UtcNow; });
                    // A rejection waits the fixed RedSonrasi delay and skips the backoff at the
                    // end of the loop, leaving bekle unchanged.
                    await Task.Delay(GeriCekilme.RedSonrasi, ct);
                    continue;
                }
                if (!d.Eslesmis && cevap.Data is { } veriKimlik) {
                    var k = veriKimlik.Deserialize<Kimlik>(Tel.Json)!;
                    KonnektorDurumu.Guncelle(durumYolu, x => {
                        (x.ConnectorId, x.Secret, x.EnrolledUtc, x.PendingPairCode) = (k.ConnectorId, k.Secret, DateTimeOffset.UtcNow, null);
                    });
                    log.LogInformation("Eşleşti: {Id}", k.ConnectorId);
                }
                bekle = TimeSpan.Zero;
                var yurutucu = new IslemYurutucu(ayar, sirlar, TimeProvider.System) {
                    Olculdu = (op, sure) => IslemSureleri.Kaydet(Yollar.IslemSureleri(veri), op, sure, DateTimeOffset.UtcNow) };
                // Envelopes other than req are ignored, and each request is answered before the
                // next is read.
                while (await WebSocketTel.Al(ws, ct) is { } istek)
                    if (istek.T == "req") await WebSocketTel.Gonder(ws, await yurutucu.Calistir(istek, ct), ct);
            } catch (Exception e) when (!ct.IsCancellationRequested && e is WebSocketException or HttpRequestException or UriFormatException or ArgumentException or JsonException) {
                log.LogWarning("Relay bağlantısı: {Hata}", e.Message);
                KonnektorDurumu.Guncelle(durumYolu, x => { x.SonHata = e.Message; x.SonHataUtc = DateTimeOffset.UtcNow; });
            }
            bekle = GeriCekilme.Sonraki(bekle);
            await Task.Delay(GeriCekilme.Jitterli(bekle), ct);
        }
    }
}
