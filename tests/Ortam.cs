using LogoConnector;

// komutlar ve servis veri dizinini ortam degiskeninden okur: testler sirayla calisir
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ortam
{
    public static string YeniVeriDizini()
    {
        var d = Directory.CreateTempSubdirectory("lc-test-").FullName;
        Environment.SetEnvironmentVariable("LOGOCONNECTOR_DATA", d);
        return d;
    }

    // Program'in yaptigi gibi: KurulumKomutlari.Calistir, girdi yonlendirilmis, cikti toplanir
    public static async Task<(int Kod, string Cikti)> Komut(string girdi, params string[] args)
    {
        var (o, e, i) = (Console.Out, Console.Error, Console.In);
        var w = new StringWriter();
        Console.SetOut(w); Console.SetError(w); Console.SetIn(new StringReader(girdi));
        try { return (await KurulumKomutlari.Calistir(args), w.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); Console.SetIn(i); }
    }
}
