using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LogoProtocol;

// konnektor ile relay arasindaki tel: her mesaj bir zarf
public sealed class Zarf {
    public string       T    { get; set; } = "";
    public string?      Id   { get; set; }
    public string?      Op   { get; set; }
    public bool?        Ok   { get; set; }
    public string?      Err  { get; set; }
    public JsonElement? Data { get; set; }
}

public static class Tel {
    public static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}

public static class Surum {
    public const string Gosterim = "1.0.0";
    public const int    Protokol = 1;
}

public static class EslestirmeKodu {
    public const string Onek = "ivmlg1.";

    // "ivmlg1." + nonce; baska her sey null
    public static string? Nonce(string kod) {
        kod = kod.Trim();
        return kod.StartsWith(Onek, StringComparison.Ordinal) && kod.Length > Onek.Length && !kod.Any(char.IsWhiteSpace)
            ? kod[Onek.Length..] : null;
    }
}

// test_connection sonucu; yapilandirilmamis olanlar null
public sealed record BaglantiTesti(bool Db, string DbMessage, bool? WriteDb, string? WriteDbMessage, bool? Rest, string? RestMessage);

// "hello": konnektorun kendini tanitmasi; bekleyen eslestirme kodu ya da kimligi ile
public sealed record Selam(string Ad, string Surum, int Protokol, List<string> Islemler,
    string? PairCode, string? ConnectorId, string? Secret);

// relay'in eslestirmede verdigi kimlik ("welcome" zarfinin Data'si)
public sealed record Kimlik(string ConnectorId, string Secret);

public static class WebSocketTel {
    public static Task Gonder(WebSocket ws, Zarf z, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(z, Tel.Json), WebSocketMessageType.Text, true, ct);

    // bir mesajin tamami; karsi taraf kapatinca null
    public static async Task<Zarf?> Al(WebSocket ws, CancellationToken ct) {
        var m = new MemoryStream();
        var tampon = new byte[8192];
        while (true) {
            var r = await ws.ReceiveAsync(tampon, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) return JsonSerializer.Deserialize<Zarf>(m.ToArray(), Tel.Json);
        }
    }
}
