using System.Security.Cryptography;
using System.Text;
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain;

/// <summary>Codes PIN et permissions des utilisateurs.</summary>
public static class Securite
{
    public const string Agenda = "agenda";
    public const string Patients = "patients";
    public const string Devis = "devis";
    public const string Ordonnances = "ordonnances";
    public const string Stock = "stock";
    public const string Labo = "labo";
    public const string Caisse = "caisse";
    public const string Statistiques = "statistiques";
    public const string Demandes = "demandes";
    public const string Parametres = "parametres";
    public const string Finances = "finances";
    public const string Suppression = "suppression";
    public const string Utilisateurs = "utilisateurs";

    static readonly Dictionary<string, string> Libelles = new()
    {
        [Agenda] = "Agenda", [Patients] = "Patients", [Devis] = "Devis", [Ordonnances] = "Ordonnances",
        [Stock] = "Stock", [Labo] = "Laboratoire", [Caisse] = "Caisse", [Statistiques] = "Statistiques",
        [Demandes] = "Demandes de rendez-vous", [Parametres] = "Paramètres", [Finances] = "Montants et finances",
        [Suppression] = "Suppressions", [Utilisateurs] = "Gestion des utilisateurs",
    };

    public static IReadOnlyList<string> Toutes { get; } = Libelles.Keys.ToArray();

    public static string Libelle(string cle) => Libelles.TryGetValue(cle, out var l) ? l : cle;

    /// <summary>Empreinte d'un code PIN ; la même pour le même PIN, pour comparer à la connexion.</summary>
    public static string HashPin(string pin)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DalbeDor|pin|" + pin)));

    public static string PermissionsParDefaut(RoleUtilisateur role) => string.Join(",", role switch
    {
        RoleUtilisateur.Gerant => Toutes,
        RoleUtilisateur.Praticien => Toutes.Except(new[] { Parametres, Utilisateurs }),
        _ => new[] { Agenda, Patients, Devis, Ordonnances, Stock, Labo, Caisse, Demandes },
    });
}
