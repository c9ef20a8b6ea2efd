// Doublure de DPAPI (System.Security.Cryptography.ProtectedData), qui n'existe que sous Windows.
// Compilée dans DalbeDor.Commun hors Windows seulement : chiffre avec AES-GCM sous une clé
// propre à cette machine, gardée dans un fichier local créé au premier usage.
namespace System.Security.Cryptography;

using System.IO;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    static readonly string Fichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "DalbeDor", "dpapi-machine.key");
    static readonly object Verrou = new();

    static byte[] Cle(byte[]? entropie)
    {
        byte[] machine;
        lock (Verrou)
        {
            if (File.Exists(Fichier)) machine = File.ReadAllBytes(Fichier);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
                machine = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(Fichier, machine);
            }
        }
        return HMACSHA256.HashData(machine, entropie ?? Array.Empty<byte>());
    }

    /// <summary>
    /// The scope argument is ignored in this stub, so CurrentUser and LocalMachine data share one
    /// key file for the machine, unlike Windows DPAPI, which ties CurrentUser data to the user's
    /// credentials.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var chiffre = new byte[userData.Length];
        using (var gcm = new AesGcm(Cle(optionalEntropy), 16)) gcm.Encrypt(nonce, userData, chiffre, tag);
        return [.. nonce, .. tag, .. chiffre];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Données protégées illisibles.");
        var clair = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(Cle(optionalEntropy), 16);
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), clair);
        return clair;
    }
}
