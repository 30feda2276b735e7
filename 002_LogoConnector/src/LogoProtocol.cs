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
