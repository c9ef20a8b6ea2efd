/*
 * Deletes appointments and prescriptions, either at once or through a request that a manager
 * approves. Traiter routes each call: users with the "suppression" permission who are not in the
 * Gerant role file a pending request through Deposer, while a Gerant goes straight to Effacer.
 * Approuver later runs Effacer on a pending request, and Refuser closes it without deleting
 * anything. Each method opens its own short-lived context from the factory. Exceptions are caught
 * and reported as 0, false or null instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;

namespace DalbeDor.App.Services;

public class SuppressionService
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;
    private readonly AuditService _audit;

    public SuppressionService(IDbContextFactory<DalbeDorDbContext> factory, SessionService session, AuditService audit)
    {
        _factory = factory; _session = session; _audit = audit;
    }

    /// <summary>Peut-il lancer une suppression ?</summary>
    public bool PeutDemander => _session.Peut("suppression");
    /// <summary>Est-il le gérant (les suppressions partent chez lui sinon) ?</summary>
    public bool EstApprobateur => _session.Utilisateur?.Role == RoleUtilisateur.Gerant;

    /// <summary>
    /// Any database error yields 0, so a failure looks the same as an empty queue.
    /// </summary>
    public int EnAttente()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            return db.DemandesSuppression.Count(d => d.Statut == StatutDemandeSuppression.EnAttente);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Applique la décision de suppression : effacement direct si l'utilisateur est gérant,
    /// sinon dépôt d'une demande qu'il validera. Retourne (effacé, enAttente, message).
    /// </summary>
    public (bool Efface, bool EnAttente, string Message) Traiter(CibleSuppression cible, int id, string description, string? motif = null)
    {
        // The permission check comes first, so even a Gerant without the "suppression" permission
        // is refused.
        if (!PeutDemander)
            return (false, false, "⚠ Vous n'avez pas l'autorisation de supprimer cet élément.");

        // EstApprobateur is false when no user is logged in, so that case also takes the request
        // path.
        if (!EstApprobateur)
        {
            var depose = Deposer(cible, id, description, motif);
            return (false, depose, depose ? "📨 Demande envoyée au gérant. La suppression sera effective après son accord."
                : "⚠ La demande n'a pas pu être enregistrée : rien n'a été transmis au gérant. Réessayez.");
        }

        // Effacer returns a bool?, and comparing with true treats both false (the item is already
        // gone) and null (the delete failed) as not deleted, which is why one message covers both.
        var efface = Effacer(cible, id, description, _session.NomUtilisateur) == true;
        return (efface, false, efface ? "🗑 Supprimé (opération inscrite au journal)."
            : "⚠ Rien n'a été supprimé : l'élément n'existe plus ou l'effacement a échoué.");
    }

    private bool Deposer(CibleSuppression cible, int id, string description, string? motif)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // If a pending request already exists for the same target, true is returned without
            // adding a row or an audit entry, so the caller still reports the request as sent.
            if (db.DemandesSuppression.Any(d => d.Cible == cible && d.CibleId == id
                                                && d.Statut == StatutDemandeSuppression.EnAttente))
                return true; // déjà en attente
            db.DemandesSuppression.Add(new DemandeSuppression
            {
                Cible = cible, CibleId = id, Description = description, Motif = motif,
                Demandeur = _session.NomUtilisateur, DateDemande = DateTime.Now,
            });
            db.SaveChanges();
            // The audit entry is written only after SaveChanges succeeds, so a failed insert
            // leaves no trace in the journal.
            _audit.Log("Suppression demandée", $"{Libelle(cible)} — {description}");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Effacement effectif (appelé directement ou via l'approbation) : true si effacé,
    /// false si l'élément n'existe plus, null si l'effacement a échoué.</summary>
    public bool? Effacer(CibleSuppression cible, int id, string description, string auteur)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // Only two targets are handled. Any other enum value returns false, meaning "not
            // found", rather than null.
            switch (cible)
            {
                case CibleSuppression.RendezVous:
                    var rdv = db.RendezVous.FirstOrDefault(r => r.Id == id);
                    if (rdv == null) return false;
                    db.RendezVous.Remove(rdv);
                    break;

                case CibleSuppression.Ordonnance:
                    // The lines are loaded with Include so they can be removed explicitly in the
                    // same SaveChanges as their prescription.
                    var ord = db.Ordonnances.Include(x => x.Lignes).FirstOrDefault(x => x.Id == id);
                    if (ord == null) return false;
                    db.LignesOrdonnance.RemoveRange(ord.Lignes);
                    db.Ordonnances.Remove(ord);
                    break;

                default:
                    return false;
            }

            // A single SaveChanges commits the removal. If it throws, the method returns null and
            // nothing is logged.
            db.SaveChanges();
            _audit.Log($"{Libelle(cible)} supprimé(e)", $"{description} — par {auteur}");
            return true;
        }
        catch { return null; }
    }

    /// <summary>Le gérant approuve une demande : l'effacement est exécuté.</summary>
    public bool Approuver(int demandeId)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            var d = db.DemandesSuppression.FirstOrDefault(x => x.Id == demandeId);
            if (d == null || d.Statut != StatutDemandeSuppression.EnAttente) return false;
            // The author recorded in the audit names both people, for example "X (approuvé par
            // Y)". Effacer runs in its own context, separate from the one tracking the request.
            var ok = Effacer(d.Cible, d.CibleId, d.Description, d.Demandeur + " (approuvé par " + _session.NomUtilisateur + ")");
            if (ok is null) return false; // échec : la demande reste en attente
            d.Statut = StatutDemandeSuppression.Approuvee;
            d.Approbateur = _session.NomUtilisateur;
            d.DateReponse = DateTime.Now;
            // A false result, where the item had already disappeared, still closes the request as
            // approved, with this note explaining why.
            if (ok == false) d.Reponse = "L'élément n'existait plus au moment de l'approbation.";
            db.SaveChanges();
            return true;
        }
        catch { return false; }
    }

    public bool Refuser(int demandeId, string? raison = null)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            var d = db.DemandesSuppression.FirstOrDefault(x => x.Id == demandeId);
            // Only pending requests can be refused. A second refusal, or refusing an approved
            // request, returns false.
            if (d == null || d.Statut != StatutDemandeSuppression.EnAttente) return false;
            d.Statut = StatutDemandeSuppression.Refusee;
            d.Approbateur = _session.NomUtilisateur;
            d.DateReponse = DateTime.Now;
            d.Reponse = raison ?? "Le gérant n'a pas approuvé cette suppression.";
            db.SaveChanges();
            _audit.Log("Suppression refusée", $"{Libelle(d.Cible)} — {d.Description} (demandée par {d.Demandeur})");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Values not listed here get the generic label "Élément".
    /// </summary>
    public static string Libelle(CibleSuppression c) => c switch
    {
        CibleSuppression.RendezVous => "Rendez-vous",
        CibleSuppression.Ordonnance => "Ordonnance",
        _ => "Élément"
    };
}
