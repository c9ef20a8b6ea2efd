namespace DalbeDor.Commun;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

/// <summary>Chemins standard du logiciel sur le PC principal.</summary>
public static class Chemins
{
    /// <summary>
    /// Null until first read. Each path below is rebuilt from Racine on every access, so setting
    /// Racine later moves all of them.
    /// </summary>
    private static string? _racine;
    /// <summary>Permet aux tests d'utiliser un dossier dédié sans écrire dans ProgramData.</summary>
    public static string Racine { get => _racine ??= System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalbeDor"); set => _racine = value; }
    public static string ConfigPoste => System.IO.Path.Combine(Racine, "serveur.json");
    public static string ConfigAdmin => System.IO.Path.Combine(Racine, "serveur-admin.json");
    public static string ClePoste => System.IO.Path.Combine(Racine, "poste.key");
    public static string CleService => System.IO.Path.Combine(Racine, "service.key");
    public static string ClePilote => System.IO.Path.Combine(Racine, "pilote.key");
    public static string CodeLicence => System.IO.Path.Combine(Racine, "licence.dat");
    public static string Essai => System.IO.Path.Combine(Racine, "essai.dat");
    public static string Sauvegardes => System.IO.Path.Combine(Racine, "Sauvegardes");
    public static string Journal => System.IO.Path.Combine(Racine, "serveur.log");
    public static string Pret => System.IO.Path.Combine(Racine, "serveur.pret");
    /// <summary>Nom du verrou qui garde l'application en une seule instance par session.</summary>
    public static string InstanceApp => "Local\\DalbeDor.App";
    /// <summary>Dossier local de l'application (journaux du poste).</summary>
    public static string Data => Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor")).FullName;
}

/// <summary>
/// Protège les clés sur le disque. DPAPI relie chaque donnée à ce PC et, pour la configuration, à
/// l'ensemble des comptes locaux puisque le service et l'outil utilisent des comptes différents.
/// </summary>
public static class Cles
{
    /// <summary>Entropie ajoutée aux secrets DPAPI.</summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DalbeDor|cle|v2");
    /// <summary>Marque la clé de signature pour distinguer les formats compatibles et la réécrire au besoin.</summary>
    private static readonly byte[] EnTeteClePilote = Encoding.ASCII.GetBytes("DFK2");

    /// <summary>
    /// Returns the DPAPI-protected exchange key at chemin, creating a P-256 key on first use. If
    /// the file cannot be read, unprotected or imported, a new key replaces it, and the public key
    /// derived from it changes.
    /// </summary>
    public static ECDiffieHellman ChargerOuCreerEchange(string chemin)
    {
        if (File.Exists(chemin))
            try { var clair = ProtectedData.Unprotect(File.ReadAllBytes(chemin), Entropie, DataProtectionScope.LocalMachine); var k = ECDiffieHellman.Create(); k.ImportPkcs8PrivateKey(clair, out _); return k; }
            catch { /* on régénère */ }
        var nouveau = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var protg = ProtectedData.Protect(nouveau.ExportPkcs8PrivateKey(), Entropie, DataProtectionScope.LocalMachine);
        // EcrireNeuf means a power loss leaves either the old key file or the new one.
        EcrireNeuf(chemin, protg);
        return nouveau;
    }

    /// <summary>
    /// Accepts two layouts: "DFK2" followed by a DPAPI blob, or an older AES-GCM wrapper keyed by
    /// empreinte around that same blob. Any failure creates a new key, which gives a new public key
    /// for Licence.Verifier to compare with clePiloteAttendue.
    /// </summary>
    public static ECDsa ChargerOuCreerClePilote(string chemin, byte[] empreinte)
    {
        if (File.Exists(chemin))
            try
            {
                var brut = File.ReadAllBytes(chemin);
                byte[]? clair = null; bool encore = false;
                // Must be strictly longer than the header. A file holding only "DFK2" falls
                // through and gets a new key.
                if (brut.Length > EnTeteClePilote.Length && brut.AsSpan(0, EnTeteClePilote.Length).SequenceEqual(EnTeteClePilote))
                    clair = brut[EnTeteClePilote.Length..];
                else if (brut.Length > 28)
                {
                    // Format historique, lié à l'empreinte du pilote : migration en une passe.
                    var cle = SHA256.HashData(Encoding.UTF8.GetBytes("DalbeDor-DZ-LAN-2026|" + Convert.ToHexString(empreinte)));
                    // Legacy layout: bytes 0-11 are the nonce, 12-27 the tag, and 28 onward the
                    // ciphertext. Requiring more than 28 bytes guarantees a non-empty ciphertext.
                    var protg = brut[28..]; clair = new byte[protg.Length];
                    // The tag size of 16 matches the 16 tag bytes sliced above. Legacy files can
                    // only be decrypted while the hashed literal above stays unchanged.
                    using var gcm = new AesGcm(cle, 16);
                    // Decrypt throws on a wrong key or altered bytes, which ends in the catch and
                    // a new key.
                    gcm.Decrypt(brut[..12], protg, brut[12..28], clair);
                    encore = true;
                }
                if (clair != null)
                {
                    // Both layouts wrap a DPAPI machine blob, so only this PC can unprotect it.
                    var k = ECDsa.Create(); k.ImportPkcs8PrivateKey(ProtectedData.Unprotect(clair, Entropie, DataProtectionScope.LocalMachine), out _);
                    // Migration keeps the same DPAPI blob and only swaps the wrapper. If the
                    // rewrite fails, the legacy file stays and migration is tried again at the
                    // next load.
                    if (encore) try { EcrireClePilote(chemin, clair); } catch { /* migration reportée */ }
                    return k;
                }
            }
            catch
            {
            }
        var nouvelle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        EcrireClePilote(chemin, ProtectedData.Protect(nouvelle.ExportPkcs8PrivateKey(), Entropie, DataProtectionScope.LocalMachine));
        return nouvelle;
    }

    private static void EcrireClePilote(string chemin, byte[] protege)
    {
        EcrireNeuf(chemin, EnTeteClePilote.Concat(protege).ToArray());
        RestreindreAuxAdministrateurs(chemin);
    }

    /// <summary>
    /// Grants full control to SYSTEM, Administrators and the running account only, inherited by
    /// subfolders and files. Rules inherited from the parent are dropped, and the owner is left as
    /// it is.
    /// </summary>
    public static void ReserverDossier(string chemin)
    {
        var acces = new DirectorySecurity();
        acces.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var heritage = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        using var identite = WindowsIdentity.GetCurrent();
        // Distinct avoids a duplicate rule when the process already runs as SYSTEM.
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), identite.User! }.Distinct())
            acces.AddAccessRule(new FileSystemAccessRule(sid!, FileSystemRights.FullControl, heritage, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(chemin).SetAccessControl(acces);
    }

    /// <summary>
    /// Restreint l'accès de ce fichier à SYSTEM et aux administrateurs, propriétaires du fichier.
    /// Si le propriétaire ne peut pas être changé, seul le DACL est appliqué.
    /// </summary>
    public static bool RestreindreAuxAdministrateurs(string chemin)
    {
        // Never throws. Any failure other than refusing the owner change returns false.
        try
        {
            var acces = new FileSecurity();
            acces.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                acces.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            // Copying through the binary form lets the owner be added without touching acces,
            // which stays usable as the DACL-only fallback.
            var securiteFinale = new FileSecurity();
            securiteFinale.SetSecurityDescriptorBinaryForm(acces.GetSecurityDescriptorBinaryForm());
            securiteFinale.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            try
            {
                new FileInfo(chemin).SetAccessControl(securiteFinale);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException)
            {
                new FileInfo(chemin).SetAccessControl(acces);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stockage détenu par SYSTEM et les administrateurs. Les utilisateurs peuvent
    /// recevoir la lecture, jamais l'écriture.
    /// </summary>
    public static void ProtegerDossier(string chemin, bool lectureUtilisateurs, bool compteMoteur)
    {
        // Unlike RestreindreAuxAdministrateurs, failures other than the owner change propagate to
        // the caller.
        var acces = new DirectorySecurity();
        acces.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var heritage = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var comptes = new List<WellKnownSidType> { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid };
        // Le compte NetworkService du moteur de base reçoit aussi le contrôle total.
        if (compteMoteur) comptes.Add(WellKnownSidType.NetworkServiceSid);
        foreach (var sid in comptes)
            acces.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, heritage, PropagationFlags.None, AccessControlType.Allow));
        // ReadAndExecute lets users list and read, but not create, modify or delete.
        if (lectureUtilisateurs)
            acces.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, heritage, PropagationFlags.None, AccessControlType.Allow));
        var securiteFinale = new DirectorySecurity();
        securiteFinale.SetSecurityDescriptorBinaryForm(acces.GetSecurityDescriptorBinaryForm());
        securiteFinale.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        try
        {
            // Comme pour les fichiers : sans droit sur le propriétaire, seul le DACL est appliqué.
            new DirectoryInfo(chemin).SetAccessControl(securiteFinale);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException)
        {
            new DirectoryInfo(chemin).SetAccessControl(acces);
        }
    }

    /// <summary>Écriture durable, donc protégée si le poste s'éteint pendant le remplacement.</summary>
    public static void EcrireNeuf(string chemin, byte[] octets)
    {
        // The temp file sits beside the target so File.Move is a same-volume rename that replaces
        // the target in one step.
        var dossier = Path.GetDirectoryName(chemin)!;
        Directory.CreateDirectory(dossier);
        // A random dotted name keeps concurrent writers apart. CreateNew fails rather than reuse
        // an existing file.
        var temp = Path.Combine(dossier, "." + Guid.NewGuid().ToString("N") + ".tmp");
        using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(octets);
            // WriteThrough plus Flush(true) puts the bytes on disk before the rename makes them
            // visible.
            fs.Flush(flushToDisk: true);
        }
        File.Move(temp, chemin, overwrite: true);
    }

    /// <summary>
    /// The 56 symbols leave out the look-alikes I, O, l, o, 0 and 1. GetInt32 draws uniformly, so
    /// 32 characters give about 186 bits.
    /// </summary>
    public static string MotDePasseAleatoire(int longueur = 32)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, longueur).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    }
}
