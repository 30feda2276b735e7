using System;

namespace Norsatro.LogoYazici;

/// <param name="kural">İş kuralı hatası mı, yoksa bozuk istek mi?</param>
public sealed class LogoYazmaHatasi(string kod, string mesaj, bool kural = true, Exception? ic = null) : Exception(mesaj, ic)
{
    public string Kod { get; } = kod;
    public bool Kural { get; } = kural;
}
