// Stand-in for the relay that the connector dials, on loopback. It issues pairing codes (single
// use, 15 minutes), enrolls a connector that presents one, accepts a known identity, refuses others,
// and passes a person's request to the connected connector and returns its reply.
// dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5080
//   POST /kod -> ivmlg1.<nonce>;  WS /baglan (connector);  POST /istek/<op> -> reply envelope
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using LogoProtocol;

var app = Relay.Kur(args);
await app.StartAsync();
Console.WriteLine($"Relay: {app.Urls.First()}  (kod: POST /kod, konnektör: {app.Urls.First().Replace("http", "ws")}/baglan)");
await app.WaitForShutdownAsync();

public static class Relay
{
    public static WebApplication Kur(string[] args)
    {
        var b = WebApplication.CreateSlimBuilder(args);
        b.Logging.ClearProviders();
        var app = b.Build();
        var kodlar = new ConcurrentDictionary<string, DateTimeOffset>();
        var kimlikler = new ConcurrentDictionary<string, string>();
        var bekleyen = new ConcurrentDictionary<string, TaskCompletionSource<Zarf>>();
        System.Net.WebSockets.WebSocket? bagli = null;
        string Rastgele() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        app.UseWebSockets();
        app.MapPost("/kod", () =>
        {
            var nonce = Rastgele();
            kodlar[nonce] = DateTimeOffset.UtcNow.AddMinutes(15);
            return EslestirmeKodu.Onek + nonce;
        });
        app.Map("/baglan", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) return;
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var ct = app.Lifetime.ApplicationStopping;
            var s = (await WebSocketTel.Al(ws, ct))?.Data?.Deserialize<Selam>(Tel.Json);
            var cevap = new Zarf { T = "welcome", Ok = true };
            if (s?.PairCode is { } kod && EslestirmeKodu.Nonce(kod) is { } n && kodlar.TryRemove(n, out var son) && son > DateTimeOffset.UtcNow)
            {
                var k = new Kimlik(Rastgele(), Rastgele());
                kimlikler[k.ConnectorId] = k.Secret;
                cevap.Data = JsonSerializer.SerializeToElement(k, Tel.Json);
            }
            else if (s?.ConnectorId is null || !kimlikler.TryGetValue(s.ConnectorId, out var sir) || sir != s.Secret)
                (cevap.Ok, cevap.Err) = (false, s?.PairCode is null ? "bilinmeyen kimlik" : "geçersiz ya da süresi dolmuş kod");
            await WebSocketTel.Gonder(ws, cevap, ct);
            if (cevap.Ok != true) return;
            Console.WriteLine($"bağlandı: {s!.Ad} ({s.Surum}, protokol {s.Protokol}), işlemler: {string.Join(", ", s.Islemler)}");
            bagli = ws;
            try
            {
                while (await WebSocketTel.Al(ws, ct) is { } z)
                    if (z.Id is not null && bekleyen.TryRemove(z.Id, out var t)) t.TrySetResult(z);
            }
            catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or OperationCanceledException) { }
        });
        app.MapPost("/istek/{op}", async (string op) =>
        {
            if (bagli is not { State: System.Net.WebSockets.WebSocketState.Open } ws) return Results.StatusCode(503);
            var z = new Zarf { T = "req", Id = Rastgele(), Op = op };
            var t = bekleyen[z.Id] = new TaskCompletionSource<Zarf>(TaskCreationOptions.RunContinuationsAsynchronously);
            await WebSocketTel.Gonder(ws, z, CancellationToken.None);
            return Results.Json(await t.Task.WaitAsync(TimeSpan.FromSeconds(60)), Tel.Json);
        });
        return app;
    }
}
