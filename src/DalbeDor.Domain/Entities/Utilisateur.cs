/*
 * Application user with a unique Nom, a role, a hashed PIN and comma-separated permissions.
 * DbInitializer sets DoitChangerPin on the first gérant it creates.
 */
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class Utilisateur
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public RoleUtilisateur Role { get; set; }
    public string CodePinHash { get; set; } = "";
    /// <summary>Clés de permission séparées par des virgules.</summary>
    public string? Permissions { get; set; }
    public bool Actif { get; set; } = true;
    public bool DoitChangerPin { get; set; }
    public DateTime DateCreation { get; set; }
}
