// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows. Builds off Windows compile this file instead of the package: AES-GCM with a key kept in
// a file on this machine; a changed value fails authentication.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData {
    private static byte[] Anahtar() {
        var yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-yerine.key");
        if (!File.Exists(yol)) {
            try { using var f = new FileStream(yol, FileMode.CreateNew); f.Write(RandomNumberGenerator.GetBytes(32)); } catch (IOException) { }
        }
        return File.ReadAllBytes(yol);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) {
        var sonuc = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(sonuc.AsSpan(0, 12));
        using var aes = new AesGcm(Anahtar(), 16);
        aes.Encrypt(sonuc.AsSpan(0, 12), userData, sonuc.AsSpan(28), sonuc.AsSpan(12, 16), optionalEntropy);
        return sonuc;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) {
        if (encryptedData.Length < 28) throw new CryptographicException("Korunan değer bozuk.");
        var duz = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Anahtar(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), duz, optionalEntropy);
        return duz;
    }
}
