using LogoConnector;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LogoConnector.Ayar;

// komut varsa kurulum komutu; yoksa servis (Windows'ta sc.exe ile, baska yerde konsol sureci)
if (args.Length > 0 && KurulumKomutlari.Komutlar.Contains(args[0]))
    return await KurulumKomutlari.Calistir(args);

var b = Host.CreateApplicationBuilder(args);
b.Services.AddWindowsService(o => o.ServiceName = "NorsatroLogoConnector");
b.Services.AddHostedService(s => new KonnektorServisi(Yollar.VeriDizini(), s.GetRequiredService<ILogger<KonnektorServisi>>()));
await b.Build().RunAsync();
return 0;
