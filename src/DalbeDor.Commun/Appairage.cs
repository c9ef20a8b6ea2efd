/*
 * Supports pairing two machines over elliptic-curve Diffie-Hellman: public keys travel as base64
 * SubjectPublicKeyInfo, and 16-byte random values are exchanged alongside them. A SHA-256
 * commitment binds one side's key to its random value, and a six-digit code mixes both keys and
 * both random values so people can compare it on each screen. Once each side holds the other's
 * public key, the same derived shared key drives HMAC proofs and AES-GCM encryption.
 */
using System; using System.Security.Cryptography; using System.Text;
namespace DalbeDor.Commun;
public static class Appairage
{
    /// <summary>
    /// Prepended to the shared secret before hashing, so the key derived here differs from one
    /// derived from the same key pair for another purpose.
    /// </summary>
    private static readonly byte[] Contexte = Encoding.UTF8.GetBytes("DalbeDor|appairage|v2");
    public static string ClePublique(ECDiffieHellman cle) => Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());
    public static string NouvelAlea() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    public static string Engagement(string clePoste, string aleaPoste) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes("DFengage|" + clePoste + "|" + aleaPoste)));
    /// <summary>
    /// The first 8 bytes of the hash are read as a little-endian unsigned integer, then reduced
    /// modulo one million, so the code is always six digits. For example, a remainder of 42 formats
    /// as "000042".
    /// </summary>
    public static string CodeVerification(string cleServeur, string clePoste, string aleaPoste, string aleaServeur)
        => (System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.ASCII.GetBytes($"DFcode|{cleServeur}|{clePoste}|{aleaPoste}|{aleaServeur}"))) % 1000000UL).ToString("D6");
    public static string Preuve(ECDiffieHellman moi, string autrePublique, string message)
    {
        // The shared key is derived again on every call, and the finally block wipes it even if
        // the HMAC call throws.
        var cle = CleCommune(moi, autrePublique);
        try { return Convert.ToBase64String(HMACSHA256.HashData(cle, Encoding.UTF8.GetBytes("DFpreuve|" + message))); }
        finally { CryptographicOperations.ZeroMemory(cle); }
    }
    public static bool PreuveValide(ECDiffieHellman moi, string autrePublique, string message, string preuve)
    {
        if (string.IsNullOrEmpty(preuve)) return false;
        // Malformed base64 or an unreadable public key throws inside the try and yields false.
        // FixedTimeEquals also returns false when the lengths differ.
        try { return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(Preuve(moi, autrePublique, message)), Convert.FromBase64String(preuve)); }
        catch { return false; }
    }
    private static byte[] CleCommune(ECDiffieHellman moi, string autrePublique)
    {
        using var autre = ECDiffieHellman.Create();
        autre.ImportSubjectPublicKeyInfo(Convert.FromBase64String(autrePublique), out _);
        // Hashes the context, then the raw secret, with SHA-256, giving 32 bytes, so the AES-GCM
        // instances below use 256-bit keys.
        return moi.DeriveKeyFromHash(autre.PublicKey, HashAlgorithmName.SHA256, Contexte, null);
    }
    public static (string nonce, string chiffre, string tag) Chiffrer(ECDiffieHellman moi, string autrePublique, byte[] clair, string associe)
    {
        var cle = CleCommune(moi, autrePublique);
        // The key is the same for every call with the same pair of keys, so each message relies on
        // a fresh random 12-byte nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var chiffre = new byte[clair.Length]; var tag = new byte[16];
        // The associated string is authenticated but not encrypted, and decryption must supply
        // exactly the same string.
        using (var aes = new AesGcm(cle, 16)) aes.Encrypt(nonce, clair, chiffre, tag, Encoding.UTF8.GetBytes(associe));
        CryptographicOperations.ZeroMemory(cle);
        return (Convert.ToBase64String(nonce), Convert.ToBase64String(chiffre), Convert.ToBase64String(tag));
    }
    public static byte[] Dechiffrer(ECDiffieHellman moi, string autrePublique, string nonce, string chiffre, string tag, string associe)
    {
        var cle = CleCommune(moi, autrePublique);
        var octets = Convert.FromBase64String(chiffre); var clair = new byte[octets.Length];
        // A wrong key, nonce, tag or associated string makes Decrypt throw a
        // CryptographicException, so no plaintext is returned.
        using (var aes = new AesGcm(cle, 16)) aes.Decrypt(Convert.FromBase64String(nonce), octets, Convert.FromBase64String(tag), clair, Encoding.UTF8.GetBytes(associe));
        CryptographicOperations.ZeroMemory(cle);
        return clair;
    }
}
