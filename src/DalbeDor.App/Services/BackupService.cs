using System;
using System.IO;
using DalbeDor.Commun;

namespace DalbeDor.App.Services;

/// <summary>
/// Sauvegarde et restauration. La restauration est confiée au serveur local : l'application
/// ne fait que réclamer l'opération, puis afficher son état.
/// </summary>
public class BackupService
{
    public const string Extension = ".dfsauv";
    private readonly ConfigServeur _config;

    public BackupService(ConfigServeur config) => _config = config;

    /// <summary>Déclenche une sauvegarde immédiate.</summary>
    public string Sauvegarder(string dossierDestination)
        => Sauvegarde.Executer(_config, dossierDestination, "dalbedor-sauvegarde");

    /// <summary>Demande au serveur local de restaurer une sauvegarde.</summary>
    public (bool Succes, string Message) Restaurer(string fichierSource, string identifiant, string pin)
    {
        // The path is resolved first so that the network test and the server see an absolute path.
        string source = Path.GetFullPath(fichierSource);
        string? copieLocale = null;
        try
        {
            // Le serveur lit avec le compte local : on lui remet la copie, jamais le partage.
            if (SurLeReseau(source))
            {
                // The GUID keeps each temporary name unique, since File.Copy throws if the target
                // already exists.
                copieLocale = Path.Combine(Path.GetTempPath(), "dalbedor-restauration-" + Guid.NewGuid().ToString("N") + Extension);
                File.Copy(source, copieLocale);
                source = copieLocale;
            }
            // The request only goes to loopback. The timeout is 35 minutes, which is 2,100,000 ms.
            var reponse = Canal.Echanger("127.0.0.1", _config.PortAppairage,
                new RequeteServeur { Type = "restaurer", Code = source, Identifiant = identifiant, Pin = pin },
                (int)TimeSpan.FromMinutes(35).TotalMilliseconds);
            // The server's Motif, when present, wins over the default text. Success means exactly
            // Etat "ok".
            return (reponse.Etat == "ok", reponse.Motif ?? (reponse.Etat == "ok" ? "Restauration terminée." : "Restauration refusée."));
        }
        finally
        {
            // The temporary copy is removed whatever the outcome. A failed delete is ignored so it
            // cannot replace the result or the original exception.
            if (copieLocale != null) { try { File.Delete(copieLocale); } catch { } }
        }
    }

    private static bool SurLeReseau(string chemin)
    {
        if (chemin.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        // Catches mapped drive letters. A root that cannot be inspected counts as local.
        try { return new DriveInfo(Path.GetPathRoot(chemin)!).DriveType == DriveType.Network; }
        catch { return false; }
    }
}
