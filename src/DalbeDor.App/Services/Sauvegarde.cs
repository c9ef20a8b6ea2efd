using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DalbeDor.Commun;
using Npgsql;

namespace DalbeDor.App.Services;

/// <summary>
/// Sauvegarde de la base du cabinet par pg_dump, au format personnalisé (-Fc) que pg_restore
/// relit : c'est le fichier .dfsauv que le serveur sait restaurer.
/// </summary>
public static class Sauvegarde
{
    /// <summary>Écrit <c>{prefixe}-{date}.dfsauv</c> dans le dossier et rend son chemin.</summary>
    public static string Executer(ConfigServeur config, string dossierDestination, string prefixe)
    {
        // The file name carries the date to the second, so two backups with the same prefix only
        // collide within the same second.
        Directory.CreateDirectory(dossierDestination);
        var fichier = Path.Combine(dossierDestination,
            $"{prefixe}-{DateTime.Now:yyyyMMdd-HHmmss}{BackupService.Extension}");
        var outil = string.IsNullOrWhiteSpace(config.DossierOutils) ? "pg_dump"
            : Path.Combine(config.DossierOutils, OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump");

        var info = new ProcessStartInfo(outil)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
        };
        // ArgumentList passes each value as its own argument, so spaces in the host, user, path or
        // database name need no quoting. --no-password makes pg_dump fail rather than wait for a
        // prompt that the hidden window cannot show.
        foreach (var a in new[] { "-Fc", "--no-password", "-h", config.Hote, "-p", config.Port.ToString(),
                     "-U", config.Utilisateur, "-f", fichier, config.Base })
            info.ArgumentList.Add(a);
        // Le mot de passe passe par l'environnement du processus, jamais par la ligne de commande.
        var motDePasse = new NpgsqlConnectionStringBuilder(config.Chaine()).Password;
        if (!string.IsNullOrEmpty(motDePasse)) info.Environment["PGPASSWORD"] = motDePasse;

        string erreurs;
        int code;
        try
        {
            using var p = Process.Start(info)!;
            // Reading stderr to the end before WaitForExit keeps pg_dump from blocking on a full
            // error pipe.
            erreurs = p.StandardError.ReadToEnd();
            p.WaitForExit();
            code = p.ExitCode;
        }
        catch (Win32Exception ex)
        {
            // Process.Start raises Win32Exception when the executable cannot be found or launched.
            throw new InvalidOperationException($"pg_dump est introuvable ({outil}) : {ex.Message}", ex);
        }
        if (code != 0)
        {
            // A failed run can leave a partial file. It is removed so that only complete dumps
            // remain, and a failed delete does not replace the pg_dump error.
            try { File.Delete(fichier); } catch { /* rien à nettoyer */ }
            throw new InvalidOperationException("La sauvegarde a échoué : "
                + (string.IsNullOrWhiteSpace(erreurs) ? $"pg_dump a rendu le code {code}." : erreurs.Trim()));
        }
        return fichier;
    }
}
