using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Npgsql;

namespace DalbeDor.Commun;

public static class ConnexionServeur
{
    /// <summary>
    /// Essaie d'abord la dernière adresse connue du serveur, puis — si elle ne répond pas —
    /// cherche le même cabinet encore vivant sur le réseau local (par <c>cabinetId</c>). Si un
    /// serveur est trouvé, adopte sa nouvelle adresse : l'utilisateur n'a rien à reconfigurer
    /// quand le PC passe d'un réseau à l'autre.
    /// </summary>
    /// <returns><c>deplace</c> = vrai si l'adresse a été corrigée automatiquement.</returns>
    public static (IssueConnexion issue, string message, bool deplace) Joindre(ConfigServeur c)
    {
        var (issue, message) = Tester(c);
        // Only these two outcomes start the search. Any other result means the known address
        // answered. Without a CabinetId, discovery cannot pick out this cabinet's server.
        if (issue is not (IssueConnexion.Injoignable or IssueConnexion.CertificatInattendu) ||
            string.IsNullOrEmpty(c.CabinetId))
            return (issue, message, false);

        // Injoignable par cette adresse : serveur déplacé ou machine hors réseau.
        var premier = (issue, message);
        // Addresses from the PC name come before discovery announcements. Distinct removes
        // duplicates, and the address already tried is skipped.
        var candidats = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(c.NomPcServeur))
        {
            try
            {
                candidats.AddRange(Dns.GetHostAddresses(c.NomPcServeur)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString()));
            }
            catch { /* pas de résolution de nom de PC */ }
        }
        var annonces = Decouverte.Chercher(TimeSpan.FromSeconds(2), c.CabinetId);
        candidats.AddRange(annonces.Select(a => a.Ip));

        // On se rappelle le premier résultat parlant (autre que « injoignable »).
        (IssueConnexion, string)? meilleur = null;
        string ancienne = c.Hote;
        foreach (var ip in candidats.Distinct().Where(ip => ip != ancienne))
        {
            // c is changed in place. On success the new host stays in it, and otherwise it is
            // restored after the loop.
            c.Hote = ip;
            var r = Tester(c);
            if (r.issue == IssueConnexion.Ok)
                return (r.issue, r.message, true);         // serveur retrouvé : on garde cette adresse
            if (r.issue != IssueConnexion.Injoignable)
                meilleur ??= r;
        }
        c.Hote = ancienne;
        // A certificate mismatch from a candidate comes from another machine, so it is not
        // reported. The original result is used instead.
        if (meilleur is { } m && m.Item1 != IssueConnexion.CertificatInattendu)
            return (m.Item1, m.Item2, false);
        if (premier.issue == IssueConnexion.CertificatInattendu)
            return (premier.issue, premier.message, false);
        var pc = string.IsNullOrEmpty(c.NomPcServeur) ? "" : $" « {c.NomPcServeur} »";
        // If the cabinet was announced but no candidate opened the database, the message says the
        // PC is up but the database is not.
        return (IssueConnexion.Injoignable,
            annonces.Count > 0
                ? $"Le PC principal{pc} répond sur le réseau, mais sa base de données reste " +
                  "inaccessible. Redémarrez le PC principal ; si le problème persiste, contactez le " +
                  "support.\n\nDétail : " + premier.message
                : $"Le PC principal{pc} ne répond pas (dernière adresse connue : {ancienne}).\n\n" +
                  "Vérifiez qu'il est allumé et pas en veille, et que ce poste est relié au même " +
                  "réseau (même box ou même Wi-Fi). Puis relancez DalbeDor.",
            false);
    }
    /// <summary>Tente une connexion et traduit l'échec en message exploitable.</summary>
    public static (IssueConnexion issue, string message) Tester(ConfigServeur c)
    {
        try
        {
            // The connection is opened and closed right away. Only that it opens is checked.
            using var source = c.CreerSource();
            using var conn = source.OpenConnection();
            return (IssueConnexion.Ok, "");
        }
        catch (PostgresException pg) when (pg.SqlState == "28000" && (pg.MessageText ?? "").Contains("pg_hba.conf"))
        {
            // Serveur principal joignable mais qui refuse l'authentification pour ce poste.
            return (IssueConnexion.Injoignable,
                "Le serveur du cabinet refuse pour l'instant les connexions de ce poste (chiffrement " +
                "non actif sur le PC principal). Redémarrez le PC principal ; si le problème persiste, " +
                "contactez le support.");
        }
        catch (PostgresException pg) when (BaseMomentanementFermee(pg))
        {
            // Base existante mais momentanément indisponible côté hôte.
            return (IssueConnexion.Occupe,
                "Le PC principal restaure ou met à jour les données du cabinet. Patientez une " +
                "minute, puis relancez DalbeDor.");
        }
        catch (PostgresException pg) when (pg.SqlState is "28P01" or "28000")
        {
            return (IssueConnexion.AccesRefuse,
                "Ce poste n'a plus accès au cabinet : il a été retiré par le gérant, ou ses accès " +
                "ont été renouvelés.");
        }
        catch (Exception ex) when (TrouverCause<AuthenticationException>(ex) is not null)
        {
            return (IssueConnexion.CertificatInattendu,
                "Le serveur joint n'est pas celui du cabinet (certificat différent). Par sécurité, la " +
                "connexion est refusée.");
        }
        catch (Exception ex)
        {
            // The innermost cause is added in brackets only when it differs from the top message.
            Exception racine = ex;
            while (racine.InnerException is not null)
                racine = racine.InnerException;
            return (IssueConnexion.Injoignable,
                ReferenceEquals(racine, ex) ? ex.Message : $"{ex.Message} ({racine.Message})");
        }
    }
    /// <summary>Base identifiée mais fermée le temps d'un chantier côté hôte (transitoire).</summary>
    public static bool BaseMomentanementFermee(PostgresException pe) =>
        pe.SqlState is "42501" or "3D000" or "55000";

    /// <summary>Première exception du type demandé dans la chaîne des causes.</summary>
    private static T? TrouverCause<T>(Exception ex) where T : Exception
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is T voulu)
                return voulu;
        return null;
    }
}
