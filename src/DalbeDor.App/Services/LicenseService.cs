using System.Threading;
using Microsoft.EntityFrameworkCore;
using DalbeDor.Commun;
using DalbeDor.Data;

namespace DalbeDor.App.Services;

/// <summary>
/// Licence du cabinet vue par ce poste. Le serveur du PC principal publie la licence signée de
/// sa clé dans Cabinet.LicenceSignee ; chaque poste la vérifie, épinglée sur la clé et
/// l'identité du PC principal reçues à l'appairage. Aucun contournement : ni clé, ni réglage.
/// </summary>
public class LicenseService
{
    /// <summary>Motif de <see cref="Licence.Verifier"/> quand la licence signée est bonne mais que le
    /// code éditeur qu'elle porte ne passe plus.</summary>
    private const string MotifCodeEditeur = "La licence du cabinet est invalide ou expirée.";

    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly ConfigServeur _config;
    private readonly object _verrou = new();
    private Timer? _minuterie;
    /// <summary>OID de la base du cabinet : une restauration recrée la base, donc en change.</summary>
    private long? _oid;
    /// <summary>Licence valide au dernier contrôle où la base a répondu.</summary>
    private bool _valideConnue;

    public LicenseService(IDbContextFactory<DalbeDorDbContext> factory, ConfigServeur config)
    {
        _factory = factory; _config = config;
        MachineId = EmpreinteMateriel.MachineId;
        PiloteDuCabinet = config.PiloteId;
    }

    /// <summary>Levé par la surveillance quand la licence devient invalide ou que les données ont été restaurées.</summary>
    public event Action? LicenceRevoquee;

    public bool Valide { get; private set; }
    public EtatLicence Etat { get; private set; } = EtatLicence.Expiree;
    /// <summary>Un code d'activation réglerait le refus (essai terminé, code expiré).</summary>
    public bool CodeNecessaire { get; private set; }
    public string? MotifRefusReseau { get; private set; }
    public string? PiloteDuCabinet { get; private set; }
    public string MachineId { get; }
    public string? NomPilote => _config.NomPcServeur;
    public ModeLicence Mode => PiloteDuCabinet is { } pilote && Licence.MemeMateriel(pilote, MachineId)
        ? ModeLicence.PcPrincipal : ModeLicence.Poste;
    public int PostesAutorises { get; private set; }
    public DateTime? Expiration { get; private set; }
    public int JoursRestants { get; private set; }
    /// <summary>La base du cabinet a été restaurée depuis le lancement : les écrans montrent d'anciennes données.</summary>
    public bool DonneesRestaurees { get; private set; }

    /// <summary>Relit la licence publiée par le PC principal et met à jour tout l'état.</summary>
    public void Verifier()
    {
        // The lock makes the timer callback, calls from the interface and the check inside Activer
        // run one at a time, so _oid and _valideConnue are always read and updated by a single
        // check.
        lock (_verrou)
        {
            var maintenant = DateTime.UtcNow;
            string contenu;
            (bool present, int rang) poste;
            try
            {
                using var db = _factory.CreateDbContext();
                // Only the first Cabinet row by Id is read. With no row, or no licence in it, the
                // content becomes an empty string rather than null.
                contenu = db.Cabinet.AsNoTracking().OrderBy(c => c.Id)
                    .Select(c => c.LicenceSignee).FirstOrDefault() ?? "";
                var oid = OidBase(db);
                // The first OID seen is kept for the whole run. Any later different OID sets
                // DonneesRestaurees, and nothing here ever clears it.
                if (_oid is not null && _oid != oid) DonneesRestaurees = true;
                _oid ??= oid;
                poste = Presence(db);
            }
            catch (Exception ex)
            {
                // When the base is unreachable, the state shows a refusal but _valideConnue is
                // left untouched. A short outage is therefore never counted as a revocation.
                Appliquer(VerdictLicence.Refus("La base du cabinet est injoignable : vérifiez que le PC principal "
                    + "est allumé et relié au réseau. (" + ex.Message + ")"), codeNecessaire: false, revoquee: false);
                return;
            }

            VerdictLicence verdict;
            // Without the key and identity received at pairing, the licence cannot be pinned to
            // anything, so it is refused before being read.
            if (string.IsNullOrWhiteSpace(_config.ClePilote) || string.IsNullOrWhiteSpace(_config.PiloteId))
                verdict = VerdictLicence.Refus("Ce poste ne connaît pas la clé du PC principal de son cabinet. "
                    + "Refaites la demande d'accès de ce poste.");
            else
                verdict = Licence.Verifier(contenu, maintenant, _config.ClePilote, _config.PiloteId);
            // Places de la licence : les postes non retirés, dans l'ordre de leur inscription (le PC principal en premier).
            if (verdict.Valide && !poste.present)
                verdict = verdict with { Valide = false, Motif = "Ce poste a été retiré du cabinet par le gérant. "
                    + "Demandez-lui de le réintégrer (Paramètres, postes reliés)." };
            else if (verdict.Valide && verdict.PostesAutorises > 0 && poste.rang >= verdict.PostesAutorises)
                verdict = verdict with { Valide = false, Motif = $"La licence du cabinet prévoit {verdict.PostesAutorises} poste(s), "
                    + "tous déjà occupés. Le gérant peut retirer un poste qui ne sert plus (Paramètres, postes reliés) pour libérer sa place." };

            // A code settles the refusal only after a finished trial, or when the refusal motive
            // is exactly MotifCodeEditeur and the code line has passed its date. The text
            // comparison depends on Licence.Verifier using that same wording.
            bool codeNecessaire = !verdict.Valide
                && (verdict.Etat == EtatLicence.EssaiTermine
                    || (verdict.Motif == MotifCodeEditeur && CodeExpire(contenu, maintenant)));
            // Revocation means a change from valid to invalid between two checks where the base
            // answered. A check that fails right after launch is not a revocation.
            bool revoquee = _valideConnue && !verdict.Valide;
            _valideConnue = verdict.Valide;
            Appliquer(verdict, codeNecessaire, revoquee);
        }
    }

    private void Appliquer(VerdictLicence v, bool codeNecessaire, bool revoquee)
    {
        Valide = v.Valide;
        // Revoquee takes precedence. Every other refusal except a finished trial is shown as
        // Expiree, whatever its motive.
        Etat = revoquee ? EtatLicence.Revoquee
            : v.Valide || v.Etat == EtatLicence.EssaiTermine ? v.Etat
            : EtatLicence.Expiree;
        CodeNecessaire = codeNecessaire;
        MotifRefusReseau = v.Valide ? null : v.Motif;
        // Falls back to the paired identity when the verdict names no pilot.
        PiloteDuCabinet = string.IsNullOrEmpty(v.Pilote) ? _config.PiloteId : v.Pilote;
        PostesAutorises = v.PostesAutorises;
        Expiration = v.Expiration;
        JoursRestants = v.JoursRestants;
    }

    /// <summary>Le code éditeur porté par la licence est authentique mais sa date est passée.</summary>
    private static bool CodeExpire(string contenu, DateTime maintenantUtc)
    {
        // Only the first "code=" line counts. Trimming lets lines ending in CRLF match too.
        var ligne = contenu.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("code=", StringComparison.Ordinal));
        if (ligne is null) return false;
        var (signatureOk, expiration, _) = Licence.VerifierSignatureEditeur(ligne["code=".Length..], maintenantUtc);
        // True only when the check fails and still yields a date. A licence without a code line
        // gives false.
        return !signatureOk && expiration is not null;
    }

    private static long OidBase(DalbeDorDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        // Opens the connection only if EF has not already done so. Presence then reuses this
        // connection without opening it, so OidBase must run first.
        if (conn.State != System.Data.ConnectionState.Open) db.Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // In PostgreSQL, a dropped and recreated database gets a new OID, so this value identifies
        // the instance rather than its name.
        cmd.CommandText = "SELECT oid FROM pg_database WHERE datname = current_database()";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>Présence de ce poste relevée par le PC principal : retiré ou non, et son rang (0 = premier inscrit).</summary>
    private static (bool present, int rang) Presence(DalbeDorDbContext db)
    {
        using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = "SELECT present, rang FROM dalbedor_presence()";
        using var lecteur = cmd.ExecuteReader();
        // When the function returns no row, the post counts as removed, with rank -1.
        return lecteur.Read() ? (lecteur.GetBoolean(0), lecteur.GetInt32(1)) : (false, -1);
    }

    /// <summary>Revérifie la licence toutes les 5 minutes, en arrière-plan.</summary>
    public void Surveiller()
    {
        lock (_verrou)
            _minuterie ??= new Timer(_ => Controler(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    private void Controler()
    {
        try
        {
            // State is captured before the check. The event fires only on a change: valid to
            // invalid, or a restore detected for the first time.
            bool valideAvant = _valideConnue, restaureesAvant = DonneesRestaurees;
            Verifier();
            // Base momentanément injoignable (restauration en cours…) : on jugera au prochain passage.
            if ((valideAvant && !_valideConnue) || (DonneesRestaurees && !restaureesAvant))
                LicenceRevoquee?.Invoke();
        }
        catch { /* la surveillance ne doit jamais faire tomber l'application */ }
    }

    /// <summary>
    /// Envoie un code d'activation au PC principal, qui le vérifie et publie la nouvelle licence.
    /// Entrées-sorties réseau : à appeler hors du fil de l'interface.
    /// </summary>
    public bool Activer(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            MotifRefusReseau = "Saisissez le code d'activation.";
            return false;
        }
        ReponseServeur reponse;
        try
        {
            // The code is trimmed before sending, so stray spaces from a paste do not cause a
            // refusal.
            reponse = Canal.Echanger(_config.Hote, _config.PortAppairage,
                new RequeteServeur { Type = "activer", MachineId = MachineId, Code = code.Trim() });
        }
        catch (Exception)
        {
            MotifRefusReseau = "Le PC principal ne répond pas : vérifiez qu'il est allumé, que le service "
                + "DalbeDor Serveur fonctionne et que ce poste est relié au réseau du cabinet.";
            return false;
        }
        if (reponse.Etat != "ok")
        {
            MotifRefusReseau = string.IsNullOrWhiteSpace(reponse.Motif) ? "Code refusé par le PC principal." : reponse.Motif;
            return false;
        }
        // The server's "ok" only means it accepted the code. Validity is read back from the
        // licence it publishes.
        Verifier();
        return Valide;
    }
}
