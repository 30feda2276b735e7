/*
 * Records for an order write result and an update, plus optional hooks for a write.
 * YazmaKancalari.Yok is a shared instance with both hooks null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norsatro.LogoYazici;

public sealed record SiparisSonucu(int LogicalRef, string? FisNo, string Yontem, bool Yinelendi);

public sealed record SiparisGuncelleme(int LogicalRef, string? FisNo, SiparisBelgesi Belge);

public sealed class YazmaKancalari
{
    public Func<CancellationToken, Task>? KilitAltindaKontrol { get; init; }

    public Func<SiparisSonucu, CancellationToken, Task>? CommitOncesi { get; init; }

    public static readonly YazmaKancalari Yok = new();
}
