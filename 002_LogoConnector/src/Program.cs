using LogoConnector;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// komut varsa kurulum komutu; yoksa servis (Windows'ta sc.exe ile, baska yerde konsol sureci)
if (args.Length > 0 && KurulumKomutlari.Komutlar.Contains(args[0]))
    return await KurulumKomutlari.Calistir(args);

var b = Host.CreateApplicationBuilder(args);
b.Services.AddWindowsService(o => o.ServiceName = "NorsatroLogoConnector");
await b.Build().RunAsync();
return 0;
