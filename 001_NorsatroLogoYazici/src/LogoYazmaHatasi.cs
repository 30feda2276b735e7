using System;

namespace Norsatro.LogoYazici;

/// <param name="kural">İş kuralı hatası mı, yoksa bozuk istek mi?</param>
public sealed class LogoYazmaHatasi(string kod, string mesaj, bool kural = true, Exception? ic = null) : Exception(mesaj, ic)
{
    /// <summary>
    /// Dogrula passes literal strings equal to KuralIhlali and Surum, not these constants.
    /// </summary>
    public string Kod { get; } = kod;
    public bool Kural { get; } = kural;
}
