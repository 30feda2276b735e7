// Stand-in for a Logo installation, on loopback: a SQL Server that speaks enough TDS for
// Microsoft.Data.SqlClient and runs the SQL on a SQLite file made from seed.sql, and the token
// endpoint of the Logo Object REST service.
// dotnet run --project stubs/LogoSunucu -- --sql-port 14333 --rest-port 32001 --db LOGO
//   --user sa --password ... --client-id ... --client-secret ... --rest-user ... --rest-password ...
using System.Text;
using Microsoft.Data.Sqlite;

await using var s = await LogoSunucu.Baslat(args);
Console.WriteLine($"Logo SQL Server: 127.0.0.1,{s.SqlPort}   REST: {s.RestUrl}   (Ctrl+C durdurur)");
await s.Rest.WaitForShutdownAsync();

public sealed class LogoSunucu : IAsyncDisposable
{
    public required WebApplication Rest { get; init; }
    public required TdsSunucu Sql { get; init; }
    public int SqlPort => Sql.Port;
    public string RestUrl => Rest.Urls.First();

    public static async Task<LogoSunucu> Baslat(string[] args)
    {
        var b = WebApplication.CreateSlimBuilder(args);
        var ay = b.Configuration;
        string A(string ad) => ay[ad] ?? throw new ArgumentException("--" + ad + " gerekli");
        b.Logging.ClearProviders();
        b.WebHost.UseUrls("http://127.0.0.1:" + (ay["rest-port"] ?? "0"));

        var dosya = Path.Combine(Path.GetTempPath(), "logosunucu-" + Guid.NewGuid().ToString("N") + ".db");
        var baglanti = new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString();
        using (var c = new SqliteConnection(baglanti))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
            cmd.ExecuteNonQuery();
        }

        var app = b.Build();
        // Logo Object REST token istegi: Basic client id:secret, form grant_type=password, username, password
        app.MapPost("/api/v1/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var beklenen = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(A("client-id") + ":" + A("client-secret")));
            return r.Headers.Authorization == beklenen && f["grant_type"] == "password"
                && f["username"] == A("rest-user") && f["password"] == A("rest-password")
                ? Results.Json(new { access_token = Guid.NewGuid().ToString("N"), token_type = "bearer", expires_in = 1200 })
                : Results.Unauthorized();
        });
        await app.StartAsync();
        var sql = new TdsSunucu(int.Parse(ay["sql-port"] ?? "0"), A("user"), A("password"), A("db"), baglanti);
        return new LogoSunucu { Rest = app, Sql = sql };
    }

    public async ValueTask DisposeAsync()
    {
        Sql.Dispose();
        await Rest.DisposeAsync();
    }
}
