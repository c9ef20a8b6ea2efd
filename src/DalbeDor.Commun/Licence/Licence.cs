using System.Security.Cryptography;
using System.Text;

namespace DalbeDor.Commun;

/// <summary>
/// Licences. Le PC principal (le « pilote ») est identifié par l'empreinte de son matériel.
///
/// Mode essai : 3 jours, 3 postes, à compter du début d'essai inscrit par le PC principal.
/// Mode code : un code signé par l'éditeur est lié au matériel du PC principal.
///
/// Les codes éditeur portent une signature ECDSA P-256 ; seule la clé publique figure ici.
///
/// Types d'accès :
/// - code éditeur : lié au matériel du PC principal (schéma 1 ou 2) ;
/// - licence de cabinet : signée par le PC principal.
/// </summary>
public static class Licence
{
    /// <summary>Clé publique de l'éditeur (SPKI, base64). La clé privée correspondante est
    /// conservée hors de ce dépôt ; sans elle, aucun code valide ne peut être fabriqué.</summary>
    const string ClePubliqueEditeur =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdy1bQi4B1WgHKV/RjT1HbJ5QvR7bwClk97lqk5DRBB2xuqYEpjzOLB8YRX4eJMfiZB7lNzM1i6u77McAZI0DRQ==";

    /// <summary>
    /// Part of the HMAC key in Sceller. Changing it invalidates every existing seal.
    /// </summary>
    const string SelSeal = "DalbeDor-DZ-trial-2026";

    /// <summary>
    /// Cles repeats this text as a literal to open legacy pilot key files.
    /// </summary>
    public const string SelLan = "DalbeDor-DZ-LAN-2026";

    /// <summary>Schéma unique.</summary>
    const byte Version1 = 1;

    /// <summary>Schéma unique multi-postes.</summary>
    const byte Version2 = 2;

    /// <summary>
    /// Counted from the start written by the PC principal, never from a poste's own clock.
    /// </summary>
    public const int JoursEssai = 3;
    /// <summary>Postes d'un cabinet en essai.</summary>
    public const int PostesEssai = 3;
    /// <summary>Valeur rendue aux codes sans l'information explicite dans la charge signée.</summary>
    public const int PostesParDefaut = 3;
    /// <summary>72 h : au-delà, la licence du cabinet est refusée jusqu'au renouvellement.</summary>
    public const int HeuresGrace = 72;
    /// <summary>Marge d'horloge (PC en veille, décalage).</summary>
    public const int MinutesBattement = 20;

    /// <summary>
    /// First line of the license file and first element of the signed payload.
    /// </summary>
    const string EnTete = "DFLAN2";

    /// <summary>
    /// Body layout: byte 0 is the version, bytes 1-15 are three 5-byte hardware slices, bytes 16-17
    /// are the expiry day count, and byte 18 is the station count (version 2 only). A 64-byte
    /// signature follows. Only 82 or 83 decoded bytes are accepted.
    /// </summary>
    static (byte[] corps, byte[] sig, int postes)? Decouper(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Dashes and spaces only group characters and are removed before decoding.
        byte[] brut = Base32.Decode(code.Replace("-", "").Replace(" ", "").Trim());
        int longueurCorps = brut.Length switch
        {
            18 + 64 => 18,
            19 + 64 => 19,
            _ => 0,
        };
        if (longueurCorps == 0) return null;
        var corps = brut.Take(longueurCorps).ToArray();
        // A body length that disagrees with its version byte is refused.
        if (longueurCorps == 18 && corps[0] != Version1) return null;
        if (longueurCorps == 19 && corps[0] != Version2) return null;
        // One byte, so version 2 allows 0 to 255 postes.
        int postes = longueurCorps == 19
            ? corps[18]
            : PostesParDefaut; // Les fiches v1 ne portent pas le nombre de postes.
        return (corps, brut.Skip(longueurCorps).ToArray(), postes);
    }

    /// <summary>Contrôle 1 : le code porte la signature de l'éditeur. Matériel libre.</summary>
    public static (bool signatureOk, DateTime? expiration, int postes) VerifierSignatureEditeur(string code, DateTime maintenantUtc)
    {
        try
        {
            var decoupe = Decouper(code);
            if (decoupe is null) return (false, null, 0);
            var (corps, sig, postes) = decoupe.Value;

            // VerifyData expects the 64-byte r||s form, which is why exactly 64 signature bytes
            // are split off.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClePubliqueEditeur), out _);
            if (!ecdsa.VerifyData(corps, sig, HashAlgorithmName.SHA256))
                return (false, null, 0);

            // Days since Epoch, little-endian: bytes 0x6E, 0x01 give 110 + 256 = 366. Zero means
            // no expiry.
            int jours = corps[16] | (corps[17] << 8);
            if (jours == 0) return (true, null, postes);
            var expMinuit = Epoch.AddDays(jours);
            // Inclusive: the code still passes on its expiry day.
            return (maintenantUtc.Date <= expMinuit.Date, expMinuit, postes);
        }
        catch { return (false, null, 0); }
    }

    /// <summary>Contrôle 2 : au moins deux des trois empreintes du PC principal figurent
    /// dans le code.</summary>
    public static bool MaterielCorrespond(string code, byte[] empreinte)
    {
        var decoupe = Decouper(code);
        // empreinte needs at least 15 bytes.
        if (decoupe is null || empreinte.Length < 3 * LongueurEmpreinte) return false;
        var corps = decoupe.Value.corps;
        // Slices start after the version byte.
        const int debut = 1; // schéma
        int trouves = 0;
        for (int i = 0; i < 3; i++)
        {
            var valeur = corps.Skip(debut + i * LongueurEmpreinte).Take(LongueurEmpreinte).ToArray();
            var mesure = empreinte.Skip(i * LongueurEmpreinte).Take(LongueurEmpreinte).ToArray();
            // An all-zero slice in the code never counts as a match.
            if (valeur.Any(b => b != 0) && valeur.SequenceEqual(mesure)) trouves++;
        }
        // Two of three, so one replaced component still matches.
        return trouves >= 2;
    }

    /// <summary>Les deux contrôles pour ce PC.
    /// Valide si la signature éditeur est bonne ET si le code correspond à ce matériel.</summary>
    public static (bool valide, DateTime? expiration, int postes) VerifierCodePourCePc(
        string code, byte[] empreinte, DateTime maintenantUtc)
    {
        var (signatureOk, expiration, postes) = VerifierSignatureEditeur(code, maintenantUtc);
        if (!signatureOk || !MaterielCorrespond(code, empreinte)) return (false, null, 0);
        return (true, expiration, postes);
    }

    // L'empreinte compte trois tranches de cette longueur ; deux doivent correspondre.
    // Une tranche nulle est ignorée, ce qui laisse une tolérance au remplacement d'une pièce.
    const int LongueurEmpreinte = 5;

    /// <summary>
    /// Identical strings match immediately, even if they cannot be parsed.
    /// </summary>
    public static bool MemeMateriel(string identifiantA, string identifiantB)
    {
        if (identifiantA == identifiantB) return true;
        var a = EmpreinteMateriel.DepuisIdentifiant(identifiantA);
        var b = EmpreinteMateriel.DepuisIdentifiant(identifiantB);
        if (a is null || b is null) return false;
        int communs = 0;
        for (int i = 0; i < 3; i++)
        {
            var x = a.AsSpan(i * LongueurEmpreinte, LongueurEmpreinte);
            // Same rule as MaterielCorrespond: zero slices are skipped and two matches are
            // required.
            if (x.IndexOfAnyExcept((byte)0) >= 0 && x.SequenceEqual(b.AsSpan(i * LongueurEmpreinte, LongueurEmpreinte)))
                communs++;
        }
        return communs >= 2;
    }

    public static bool PiloteCoherent(string code, string piloteId)
    {
        var empreinte = EmpreinteMateriel.DepuisIdentifiant(piloteId);
        return empreinte is not null && MaterielCorrespond(code, empreinte);
    }

    /// <summary>Scellé local : HMAC des données, lié à l'identifiant du PC.</summary>
    public static string Sceller(string machineId, string donnees)
    {
        // Keyed with SelSeal and the machine id, so a seal copied to another PC fails.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SelSeal + "|" + machineId));
        // Output is the uppercase hex HMAC, then ":", then the data unchanged.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(donnees))) + ":" + donnees;
    }

    public static string? Desceller(string machineId, string scelle)
    {
        if (string.IsNullOrWhiteSpace(scelle)) return null;
        var sep = scelle.IndexOf(':');
        // The first colon splits. Hex has no colon, so the data itself may contain colons.
        if (sep <= 0) return null;
        var donnees = scelle[(sep + 1)..].Trim();
        // The comparison ignores case over the whole string, data included.
        return string.Equals(Sceller(machineId, donnees), scelle.Trim(), StringComparison.OrdinalIgnoreCase)
            ? donnees : null;
    }

    // ── Licence signée par le PC principal ─────────────
    //
    // Le code saisi ouvre le mode du cabinet ; le PC principal publie ensuite une licence de
    // cabinet signée. L'empreinte du PC principal établit que la licence vient de ce cabinet.

    /// <summary>
    /// Fabrique la licence du cabinet, signée par la clé du PC principal.
    /// </summary>
    public static string Composer(string mode, string? code, string pilote, string cabinetId,
        string ip, long debutEssaiTicks, long ticks, ECDsa clePilote)
    {
        // The public key travels inside the file and is itself part of the signed payload.
        var pub = Convert.ToBase64String(clePilote.ExportSubjectPublicKeyInfo());
        var contenu = Charge(mode, code ?? "", pilote, cabinetId, ip, debutEssaiTicks, ticks, pub);
        var sig = Convert.ToBase64String(clePilote.SignData(
            Encoding.UTF8.GetBytes(contenu), HashAlgorithmName.SHA256));
        var fichier = new StringBuilder();
        fichier.AppendLine(EnTete);
        fichier.AppendLine("mode=" + mode);
        // A null code is written as empty, matching the "" used in the payload.
        fichier.AppendLine("code=" + code);
        fichier.AppendLine("pilote=" + pilote);
        fichier.AppendLine("cabinet=" + cabinetId);
        fichier.AppendLine("ip=" + ip);
        fichier.AppendLine("debut=" + debutEssaiTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        fichier.AppendLine("ts=" + ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        fichier.AppendLine("pub=" + pub);
        fichier.AppendLine("sig=" + sig);
        return fichier.ToString();
    }

    /// <summary>
    /// Field order must match what Verifier rebuilds. Values are trimmed on reading, so a value
    /// with outer spaces or a line break would no longer verify.
    /// </summary>
    static string Charge(string mode, string code, string pilote, string cabinet,
        string ip, long debut, long ticks, string pub) =>
        string.Join("|", EnTete, mode, code, pilote, cabinet, ip,
            debut.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ticks.ToString(System.Globalization.CultureInfo.InvariantCulture), pub);

    /// <summary>
    /// Vérifie la licence du cabinet. Si une clé ou un PC principal attendus sont fournis,
    /// la licence doit en provenir.
    /// </summary>
    public static VerdictLicence Verifier(string contenu, DateTime maintenantUtc,
        string? clePiloteAttendue = null, string? piloteAttendu = null)
    {
        if (string.IsNullOrWhiteSpace(contenu))
            return VerdictLicence.Refus("Le PC principal n'a pas encore publié la licence du cabinet. "
                + "Vérifiez que le service DalbeDor Serveur fonctionne.");
        try
        {
            // Accepts CRLF or LF line endings.
            var lignes = contenu.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lignes.Length == 0 || lignes[0].Trim() != EnTete)
                return VerdictLicence.Refus("Licence du cabinet illisible.");
            var champs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ligne in lignes.Skip(1))
            {
                var egal = ligne.IndexOf('=');
                // Names are case-insensitive, and a later duplicate overwrites an earlier one.
                if (egal > 0) champs[ligne[..egal].Trim()] = ligne[(egal + 1)..].Trim();
            }
            string Champ(string n) => champs.TryGetValue(n, out var v) ? v : "";
            var mode = Champ("mode");
            var code = Champ("code");
            var pilote = Champ("pilote");
            var cabinet = Champ("cabinet");
            var ip = Champ("ip");
            var pub = Champ("pub");
            var sig = Champ("sig");
            if (!long.TryParse(Champ("ts"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var ticks)
                || !long.TryParse(Champ("debut"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var debutTicks)
                || pilote.Length == 0 || pub.Length == 0 || sig.Length == 0
                || (mode != "code" && mode != "essai"))
                return VerdictLicence.Refus("Licence du cabinet incomplète.");

            // The signature below is checked against the key carried in the file, so only these
            // two optional checks bind the license to a given PC principal.
            if (clePiloteAttendue is not null && pub != clePiloteAttendue)
                return VerdictLicence.Refus("La licence n'a pas été signée par le PC principal de ce cabinet. "
                    + "Si le PC principal a été remplacé, refaites la demande d'accès de ce poste.");
            if (piloteAttendu is not null && !MemeMateriel(pilote, piloteAttendu))
                return VerdictLicence.Refus("La licence ne vient pas du PC principal de ce cabinet.");
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub), out _);
                var charge = Encoding.UTF8.GetBytes(Charge(mode, code, pilote, cabinet, ip, debutTicks, ticks, pub));
                if (!ecdsa.VerifyData(charge, Convert.FromBase64String(sig), HashAlgorithmName.SHA256))
                    return VerdictLicence.Refus("La signature du PC principal est invalide (licence modifiée).");
            }
            // An empty ip skips the private-network check.
            if (ip.Length > 0 && !Reseau.EstPrivee(ip))
                return VerdictLicence.Refus("Le PC principal n'est pas sur un réseau local privé.");

            var emis = new DateTime(ticks, DateTimeKind.Utc);
            // Allows one day of clock difference. A later issue time is taken as the PC
            // principal's clock having been set back.
            if (emis > maintenantUtc.AddDays(1))
                return VerdictLicence.Refus(
                    "L'horloge du PC principal a été reculée depuis la dernière licence publiée. "
                    + "Remettez la date et l'heure exactes sur le PC principal, puis redémarrez-le.");
            // Example: issued 10.5 h ago gives 72 - 10 = 62 h of autonomy. Beyond 72 h the license
            // is refused.
            var arret = maintenantUtc - emis;
            if (arret > TimeSpan.FromHours(HeuresGrace))
                return VerdictLicence.Refus(
                    $"La licence du cabinet n'a pas été renouvelée depuis plus de {HeuresGrace} h "
                    + $"(dernière : {emis.ToLocalTime():dd/MM/yyyy HH:mm}). "
                    + "Allumez-le puis relancez DalbeDor.");
            int autonomie = Math.Max(0, HeuresGrace - (int)arret.TotalHours);

            if (mode == "code")
            {
                // The editor code is rechecked for signature and expiry on every verification.
                var (signatureOk, expiration, postes) = VerifierSignatureEditeur(code, maintenantUtc);
                if (!signatureOk)
                    return VerdictLicence.Refus("La licence du cabinet est invalide ou expirée.");
                // The code's hardware slices must match the pilote written in the license.
                if (!PiloteCoherent(code, pilote))
                    return VerdictLicence.Refus("L'identité du PC principal ne correspond pas à sa licence.");
                return new VerdictLicence
                {
                    Valide = true,
                    Etat = EtatLicence.Activee,
                    Mode = mode,
                    Expiration = expiration,
                    JoursRestants = expiration is null ? 0 : Math.Max(0, (int)(expiration.Value.Date - maintenantUtc.Date).TotalDays),
                    PostesAutorises = postes,
                    Pilote = pilote,
                    CabinetId = cabinet,
                    HeuresAutonomie = autonomie,
                    Ticks = ticks,
                };
            }
            var debut = new DateTime(debutTicks, DateTimeKind.Utc);
            if (debut > maintenantUtc.AddDays(1))
                return VerdictLicence.Refus(
                    "Début d'essai incohérent : vérifiez la date du PC principal.");
            // Le début de l'essai est inscrit par le PC principal dans sa licence signée ;
            // un poste ne le recalcule pas à partir de sa propre horloge.
            var fin = debut.AddDays(JoursEssai);
            // Example: 1.2 days left gives 2 through Ceiling. Once fin has passed, rest is 0 and
            // the state is EssaiTermine.
            bool valide = maintenantUtc < fin;
            int rest = valide ? (int)Math.Ceiling((fin - maintenantUtc).TotalDays) : 0;
            return new VerdictLicence
            {
                Valide = valide,
                Etat = valide ? EtatLicence.Essai : EtatLicence.EssaiTermine,
                Mode = mode,
                Expiration = fin,
                JoursRestants = Math.Clamp(rest, 0, JoursEssai),
                PostesAutorises = 3,
                Pilote = pilote,
                CabinetId = cabinet,
                HeuresAutonomie = autonomie,
                Ticks = ticks,
                Motif = valide ? null : "La période d'essai du cabinet est terminée. Un code d'activation est nécessaire.",
            };
        }
        catch (Exception ex)
        {
            return VerdictLicence.Refus("Licence du cabinet illisible : " + ex.Message);
        }
    }

    /// <summary>
    /// Base of the 16-bit day count in codes. Moving it shifts every expiry.
    /// </summary>
    static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
