/*
 * Defines the permission keys with their display labels, hashes and checks user PINs, and builds
 * each role's default permission list as a comma-separated string.
 */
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

    /// <summary>
    /// Derived from the label table, so a new permission only appears here once it has a label.
    /// </summary>
    public static IReadOnlyList<string> Toutes { get; } = Libelles.Keys.ToArray();

    /// <summary>
    /// An unknown key falls back to the key itself rather than failing.
    /// </summary>
    public static string Libelle(string cle) => Libelles.TryGetValue(cle, out var l) ? l : cle;

    /// <summary>
    /// Used only for new hashes, because verification reads the count stored in the hash.
    /// </summary>
    const int Iterations = 100_000;

    /// <summary>Empreinte d'un code PIN, salée et lente (PBKDF2) : « pbkdf2$itérations$sel$empreinte ».</summary>
    public static string HashPin(string pin) => Pbkdf2(pin, RandomNumberGenerator.GetBytes(16), Iterations);

    /// <summary>
    /// Produces "pbkdf2$100000$" followed by a 32-character hex salt (16 bytes), a "$", then a
    /// 64-character hex hash (32 bytes).
    /// </summary>
    static string Pbkdf2(string pin, byte[] sel, int iterations)
        => $"pbkdf2${iterations}${Convert.ToHexString(sel)}${Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(pin, sel, iterations, HashAlgorithmName.SHA256, 32))}";

    /// <summary>Le PIN correspond-il à l'empreinte enregistrée ? Les empreintes SHA-256 des bases existantes restent lues.</summary>
    public static bool VerifierPin(string pin, string empreinte)
    {
        var p = empreinte.Split('$');
        // Anything that is not four parts with the "pbkdf2" prefix and an integer count is treated
        // as a legacy uppercase-hex SHA-256 of the prefixed PIN. A non-hex salt throws.
        var calculee = p.Length == 4 && p[0] == "pbkdf2" && int.TryParse(p[1], out var n)
            ? Pbkdf2(pin, Convert.FromHexString(p[2]), n)
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DalbeDor|pin|" + pin)));
        // The byte comparison is case-sensitive and gives false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(calculee), Encoding.UTF8.GetBytes(empreinte));
    }

    /// <summary>
    /// Gerant gets all 13 keys and Praticien gets 11. Any other role gets the 8 listed keys, for
    /// example "agenda,patients,devis,ordonnances,stock,labo,caisse,demandes".
    /// </summary>
    public static string PermissionsParDefaut(RoleUtilisateur role) => string.Join(",", role switch
    {
        RoleUtilisateur.Gerant => Toutes,
        RoleUtilisateur.Praticien => Toutes.Except(new[] { Parametres, Utilisateurs }),
        _ => new[] { Agenda, Patients, Devis, Ordonnances, Stock, Labo, Caisse, Demandes },
    });
}
