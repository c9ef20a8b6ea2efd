using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

/// <summary>
/// A workstation's request for access. Statut moves it between pending, accepted, confirmed,
/// refused and cancelled.
/// </summary>
public class DemandeAcces
{
    public int Id { get; set; }
    /// <summary>Identifiant matériel du poste demandeur (« DF-… »).</summary>
    public string IdPoste { get; set; } = "";
    public string NomPoste { get; set; } = "";
    public string NomDemandeur { get; set; } = "";
    public string? AdresseReseau { get; set; }
    public RoleUtilisateur RoleSouhaite { get; set; }
    /// <summary>Clé publique d'échange du poste.</summary>
    public string? ClePoste { get; set; }
    /// <summary>Engagement du poste sur son alea, puis alea du serveur (appairage en deux temps).</summary>
    public string? Engagement { get; set; }
    public string? AleaServeur { get; set; }
    public string? CodeVerification { get; set; }
    public StatutDemandeAcces Statut { get; set; }
    public DateTime DateDemande { get; set; }
    /// <summary>Identifiant et PIN provisoires accordés par le gérant, remis au poste puis effacés.</summary>
    public string? Identifiant { get; set; }
    public string? PinProvisoire { get; set; }
    /// <summary>Accès scellés pour la clé du poste, identiques à chaque lecture jusqu'à confirmation.</summary>
    public string? AccesChiffre { get; set; }
    public string? Motif { get; set; }
}
