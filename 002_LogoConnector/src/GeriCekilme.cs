namespace LogoConnector;

// Bağlantı döngüsünün geri çekilmesi: 1sn'den başlayıp tavan 30sn'ye kadar üstel, jitter'lı
public static class GeriCekilme {
    public static readonly TimeSpan Baslangic = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Tavan     = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RedSonrasi = TimeSpan.FromSeconds(60);

    public static TimeSpan Sonraki(TimeSpan mevcut) {
        // Doubles the delay up to the 30s ceiling: 1→2→4→8→16→30, and it stays at 30 after that.
        var n = TimeSpan.FromTicks(Math.Min(mevcut.Ticks * 2, Tavan.Ticks));
        // A zero or tiny starting value is raised to the 1s floor, so the first call with
        // TimeSpan.Zero gives 1s.
        return n < Baslangic ? Baslangic : n;
    }

    // eş zamanlı yeniden bağlanmaları dağıtmak için 0–1sn rastgele ek
    public static TimeSpan Jitterli(TimeSpan taban)
        => taban + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
}
