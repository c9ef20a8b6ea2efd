/*
 * Holds the signed-in user and their permissions. VerifierPin checks a candidate's PIN without
 * changing anything. Ouvrir then records the user and turns their comma-separated permission list
 * into a set that Peut queries.
 */
using System.Collections.Generic;
using System.Linq;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;

namespace DalbeDor.App.Services;

/// <summary>
/// Session vérifiée par code PIN : qui est connecté et quels droits.
/// </summary>
public class SessionService
{
    public Utilisateur? Utilisateur { get; private set; }
    public bool EstConnecte => Utilisateur != null;
    public string NomUtilisateur => Utilisateur?.Nom ?? "";
    public string RoleLibelle => Utilisateur?.Role switch
    {
        RoleUtilisateur.Gerant => "Gérant",
        RoleUtilisateur.Praticien => "Praticien",
        RoleUtilisateur.Assistante => "Assistante",
        _ => ""
    };
    public void Ouvrir(Utilisateur u)
    {
        Utilisateur = u;
        // Splits on commas, drops empty pieces and trims each entry, so " a, b,,c" gives {a, b,
        // c}. A null list gives an empty set.
        _perms = (u.Permissions ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).ToHashSet();
    }
    /// <summary>
    /// Matching is exact and case-sensitive. Until Ouvrir runs the set is empty, so every check
    /// returns false.
    /// </summary>
    public bool Peut(string permission) => _perms.Contains(permission);
    /// <summary>
    /// An inactive user is refused before the PIN is compared.
    /// </summary>
    public bool VerifierPin(Utilisateur u, string pin) =>
        u.Actif && Securite.VerifierPin(pin, u.CodePinHash);
    private HashSet<string> _perms = new HashSet<string>();
}
