/*
 * Every test shares one CabinetDeTest fixture, so they all talk to the same in-process server and
 * database, and several stop and restart it. For each test, the app services are composed from the
 * main PC's station configuration. Helpers build pairing clients aimed at the loopback cabinet,
 * fetch the latest access request for a machine, and imitate the manager's grant by updating the
 * request row directly. The tests cover the pairing handshake and its failure paths, licence seats
 * and the trial seal, connection outcomes, the patient kiosk and backup restore.
 */
using System.Net;
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalbeDor.Tests.Stations;

/// <summary>Postes, appairage, licence et services extérieurs, contre les doublures sur la boucle locale.</summary>
public class StationsTests : IClassFixture<CabinetDeTest>
{
    readonly CabinetDeTest _cabinet;
    readonly ServiceProvider _services;

    public StationsTests(CabinetDeTest cabinet)
    {
        _cabinet = cabinet;
        _services = DalbeDor.App.Composition.Construire(cabinet.Poste);
    }

    /// <summary>
    /// Each call creates a fresh context from the factory, so the caller disposes it and nothing
    /// cached from an earlier read hides rows the server has written since.
    /// </summary>
    DalbeDorDbContext Db() => _services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>().CreateDbContext();

    /// <summary>
    /// The key file name joins the machine id and the key name under the fixture root, so the same
    /// machine with another key name acts as a different key holder; Single requires exactly one
    /// cabinet to answer on loopback.
    /// </summary>
    ClientAppairage Poste(string machine, string cle = "poste") => new(machine, Path.Combine(_cabinet.Racine, machine + "-" + cle + ".key"))
    { Cabinet = ClientAppairage.Chercher(new[] { IPAddress.Loopback }, 2).Single() };

    /// <summary>
    /// The highest Id wins, so when a machine has asked more than once the newest request is
    /// returned; First throws if the machine has none.
    /// </summary>
    DemandeAcces Demande(string machine) { using var db = Db(); return db.DemandesAcces.Where(d => d.IdPoste == machine).OrderByDescending(d => d.Id).First(); }

    void OuvrirSessionGerant()
    {
        using var db = Db();
        _services.GetRequiredService<SessionService>().Ouvrir(db.Utilisateurs.First(u => u.Role == RoleUtilisateur.Gerant));
    }

    /// <summary>Ce que fait l'accord du gérant (DemandesAccesWindow.AccorderAcces) sur la demande.</summary>
    void Accorder(string machine, StatutDemandeAcces statut = StatutDemandeAcces.Acceptee)
    {
        using var db = Db();
        var id = Demande(machine).Id;
        // ExecuteUpdate writes the status, identifier and provisional PIN straight into the row
        // without change tracking; this identifier and PIN pair is what the pairing test later
        // expects Recevoir to return.
        db.DemandesAcces.Where(d => d.Id == id).ExecuteUpdate(u => u.SetProperty(d => d.Statut, statut)
            .SetProperty(d => d.Identifiant, "Poste B").SetProperty(d => d.PinProvisoire, "5719"));
    }

    [Fact]
    public void Appairage_de_bout_en_bout_puis_secrets_effaces()
    {
        var poste = Poste("DF-TESTB-2222-AAAA");
        Assert.Equal("attente", poste.Demander("Samia", (int)RoleUtilisateur.Assistante).Etat);
        // The verification code held by the client must equal the one stored with the request.
        Assert.Equal(Demande("DF-TESTB-2222-AAAA").CodeVerification, poste.CodeVerification);
        Accorder("DF-TESTB-2222-AAAA");

        var etat = poste.Etat();
        Assert.Equal("accordee", etat.Etat);
        // Two polls return the same encrypted payload, so the payload is not re-encrypted on each
        // poll.
        Assert.Equal(etat.Chiffre, poste.Etat().Chiffre);
        var (config, identifiant, pin) = poste.Recevoir(etat);
        Assert.Equal(("Poste B", "5719"), (identifiant, pin));
        // The same machine id with a different key file cannot decrypt the payload: authenticated
        // decryption fails with a tag mismatch instead of yielding wrong data.
        Assert.Throws<System.Security.Cryptography.AuthenticationTagMismatchException>(() => Poste("DF-TESTB-2222-AAAA", "intrus").Recevoir(etat));
        Assert.Equal("ok", poste.Confirmer().Etat);

        // After confirmation the request is Confirmee, and its PIN and encrypted access are
        // cleared from the database.
        var demande = Demande("DF-TESTB-2222-AAAA");
        Assert.Equal(StatutDemandeAcces.Confirmee, demande.Statut);
        Assert.Null(demande.PinProvisoire);
        Assert.Null(demande.AccesChiffre);
        // The received config must actually connect and carry the same pilot key as the main PC's
        // own config.
        Assert.Equal(IssueConnexion.Ok, ConnexionServeur.Joindre(config).issue);
        Assert.Equal(_cabinet.Poste.ClePilote, config.ClePilote);
    }

    [Fact]
    public void Demandes_refusee_inconnue_preuve_fausse_et_repetees()
    {
        var refuse = Poste("DF-TESTR-2222-AAAA");
        refuse.Demander("Refusé", 0);
        Accorder("DF-TESTR-2222-AAAA", StatutDemandeAcces.Refusee);
        Assert.Equal("refusee", refuse.Etat().Etat);
        // The refused machine queried with another key is reported as unknown, so a request is
        // bound to the key and not only to the machine id.
        Assert.Equal("inconnue", Poste("DF-TESTR-2222-AAAA", "autre-cle").Etat().Etat);

        var menteur = Poste("DF-TESTP-2222-AAAA");
        menteur.Demander("Menteur", 0);
        Accorder("DF-TESTP-2222-AAAA");
        // A proof not derived from the received payload gets "erreur", and the granted request is
        // turned into Refusee, so one bad proof withdraws the grant.
        var reponse = menteur.Envoyer(new RequeteServeur { Type = "recu", MachineId = menteur.MachineId, ClePoste = menteur.ClePublique,
            Horodatage = DateTime.UtcNow.Ticks, Preuve = Convert.ToBase64String(new byte[32]) });
        Assert.Equal("erreur", reponse.Etat);
        Assert.Equal(StatutDemandeAcces.Refusee, Demande("DF-TESTP-2222-AAAA").Statut);

        var insistant = Poste("DF-TESTI-3333-AAAA");
        // Seven requests from one machine, each with a new random commitment: exactly five are
        // answered "engage", and the last one is refused as repeated.
        var etats = Enumerable.Range(0, 7).Select(_ => insistant.Envoyer(new RequeteServeur { Type = "appairer", MachineId = insistant.MachineId,
            NomPc = "Insistant", Demandeur = "Insistant", ClePoste = insistant.ClePublique,
            Engagement = Appairage.Engagement(insistant.ClePublique, Appairage.NouvelAlea()) })).ToList();
        Assert.Equal(5, etats.Count(r => r.Etat == "engage"));
        Assert.Contains("répétées", etats[^1].Motif);
    }

    [Fact]
    public void Licence_d_essai_activation_refusee_et_essai_falsifie_termine()
    {
        var licence = _services.GetRequiredService<LicenseService>();
        // On a fresh cabinet the check starts the trial: valid, in Essai state, with the full
        // trial day count left.
        licence.Verifier();
        Assert.True(licence.Valide, licence.MotifRefusReseau);
        Assert.Equal(EtatLicence.Essai, licence.Etat);
        Assert.Equal(Licence.JoursEssai, licence.JoursRestants);

        // A key without the publisher's signature is refused, and the reason says so.
        Assert.False(licence.Activer("ABCD-EFGH-IJKL-MNOP"));
        Assert.Contains("signature de l'éditeur", licence.MotifRefusReseau);

        // The seal is saved first so the finally block can restore it even if an assertion fails;
        // the server is stopped around each file change and restarted after it.
        var scelle = File.ReadAllText(Chemins.Essai);
        try
        {
            var fin = licence.Expiration;                             // scellé effacé : l'essai ne recommence pas
            _cabinet.Arreter();
            // Deleting the seal while the server is down must not restart the trial: state and
            // expiry stay the same after the restart.
            File.Delete(Chemins.Essai);
            _cabinet.Demarrer();
            licence.Verifier();
            Assert.Equal((EtatLicence.Essai, fin), (licence.Etat, licence.Expiration));

            _cabinet.Arreter();
            // Replaces every occurrence of the third-from-last character, '1' becoming '2' and any
            // other character becoming '1', so the seal no longer matches its content.
            File.WriteAllText(Chemins.Essai, scelle.Replace(scelle[^3], scelle[^3] == '1' ? '2' : '1'));
            _cabinet.Demarrer();
            licence.Verifier();
            Assert.Equal(EtatLicence.Revoquee, licence.Etat);           // remarqué en cours de route
            // The running service sees the tampering and is revoked, while a freshly composed one
            // reports the trial as ended, invalid, and asks for a code.
            using var relance = DalbeDor.App.Composition.Construire(_cabinet.Poste);
            var auDemarrage = relance.GetRequiredService<LicenseService>();
            auDemarrage.Verifier();
            Assert.False(auDemarrage.Valide);
            Assert.Equal(EtatLicence.EssaiTermine, auDemarrage.Etat);
            Assert.True(auDemarrage.CodeNecessaire);
        }
        finally
        {
            _cabinet.Arreter();
            File.WriteAllText(Chemins.Essai, scelle);
            _cabinet.Demarrer();
        }
    }

    [Fact]
    public void Licence_refuse_un_poste_au_dela_de_ses_places_ou_retire()
    {
        // Des postes s'inscrivent après le PC principal jusqu'au premier refusé : l'essai compte 3 places.
        var postes = new List<(string Machine, LicenseService Licence)>();
        // Each pass pairs, confirms, composes services from the received config and checks the
        // licence; the loop stops at the first invalid licence, or after PostesEssai + 1 stations
        // at most.
        do
        {
            var machine = $"DF-TESTL-{postes.Count}000-AAAA";
            var client = Poste(machine);
            client.Demander("Poste " + postes.Count, (int)RoleUtilisateur.Assistante);
            Accorder(machine);
            var (config, _, _) = client.Recevoir(client.Etat());
            client.Confirmer();
            postes.Add((machine, DalbeDor.App.Composition.Construire(config).GetRequiredService<LicenseService>()));
            postes[^1].Licence.Verifier();
        } while (postes[^1].Licence.Valide && postes.Count <= Licence.PostesEssai);
        var refuse = postes[^1].Licence;
        // The refused station is neither valid nor asked for a code: the refusal concerns seats,
        // not the licence key.
        Assert.False(refuse.Valide || refuse.CodeNecessaire);
        Assert.Contains("3 poste(s), tous déjà occupés", refuse.MotifRefusReseau);

        // Le gérant retire le premier de ces postes : sa place revient au dernier, et lui est refusé.
        OuvrirSessionGerant();
        var parametres = _services.GetRequiredService<ParametresViewModel>();
        using (var db = Db())
        {
            var id = db.Postes.Single(p => p.MachineId == postes[0].Machine).Id;
            // The station is removed through the settings view model command, looked up by its
            // database id.
            parametres.RetirerPosteCommand.Execute(parametres.Postes.Single(p => p.Id == id));
        }
        // On its next check the refused station takes the freed seat, and the removed station,
        // still running, is revoked with a removal reason.
        refuse.Verifier();
        Assert.True(refuse.Valide, refuse.MotifRefusReseau);
        var retire = postes[0].Licence;
        retire.Verifier();
        Assert.Equal(EtatLicence.Revoquee, retire.Etat);              // la surveillance ferme le poste en marche
        Assert.Contains("retiré du cabinet", retire.MotifRefusReseau);
    }

    [Fact]
    public void Connexion_refusee_a_un_poste_retire_et_serveur_injoignable()
    {
        // Poste reloads the config file on each access, so each local copy can be changed without
        // touching the other or the fixture.
        var retire = _cabinet.Poste;
        retire.Utilisateur = "poste_retire_inexistant";
        var (issue, message) = ConnexionServeur.Tester(retire);
        Assert.Equal(IssueConnexion.AccesRefuse, issue);
        Assert.Contains("plus accès", message);

        var eteint = _cabinet.Poste;
        (eteint.Port, eteint.CabinetId) = (1, null);
        Assert.Equal(IssueConnexion.Injoignable, ConnexionServeur.Joindre(eteint).issue);
    }

    [Fact]
    public async Task Kiosque_patient_la_demande_postee_arrive_a_l_accueil()
    {
        using var http = new HttpClient();
        var kiosque = $"http://127.0.0.1:{Ports.Kiosque}/";
        Assert.Contains("name=\"telephone\"", await http.GetStringAsync(kiosque));
        // The phone, date and reason are fixed; only the name varies.
        Task<HttpResponseMessage> Envoyer(string nom) => http.PostAsync(kiosque, new FormUrlEncodedContent(new Dictionary<string, string>
            { ["nom"] = nom, ["telephone"] = "0661 23 45 67", ["date"] = "2026-12-24", ["motif"] = "Douleur molaire" }));
        // A blank name is rejected with 400, while a real name gets a thank-you page.
        Assert.Equal(HttpStatusCode.BadRequest, (await Envoyer(" ")).StatusCode);
        Assert.Contains("Merci Nadia Kiosque", await (await Envoyer("Nadia Kiosque")).Content.ReadAsStringAsync());

        OuvrirSessionGerant();
        var shell = _services.GetRequiredService<ShellViewModel>();
        shell.ShowDemandesCommand.Execute(null);
        // The waiting list shows the kiosk running and exactly one request, with the date shown as
        // day/month/year and the status En attente.
        var accueil = Assert.IsType<ListeAttenteViewModel>(shell.CurrentViewModel);
        Assert.StartsWith("✓ Kiosque patient en marche", accueil.EtatKiosque);
        var demande = Assert.Single(accueil.Demandes);
        Assert.Equal(("Nadia Kiosque", "0661 23 45 67", "24/12/2026", "Douleur molaire", "En attente"),
            (demande.NomPatient, demande.Telephone, demande.DateSouhaitee, demande.Motif, demande.Statut));

        // With the server stopped, reloading reports the kiosk as not responding; the finally
        // block restarts it for the other tests on the fixture.
        _cabinet.Arreter();
        try
        {
            accueil.Load();
            Assert.StartsWith("⚠ Le kiosque patient ne répond pas", accueil.EtatKiosque);
        }
        finally { _cabinet.Demarrer(); }
    }

    [Fact]
    public void Restauration_d_une_sauvegarde_par_le_serveur_avec_le_pin_du_gerant()
    {
        var dossier = Directory.CreateTempSubdirectory("df-sauvegardes-").FullName;
        // The backup is taken before a marker patient is added, so a successful restore must
        // remove that patient.
        var fichier = _services.GetRequiredService<BackupService>().Sauvegarder(dossier);
        using (var db = Db()) { db.Patients.Add(new Patient { Nom = "Après", Prenom = "Sauvegarde" }); db.SaveChanges(); }

        var sauvegardes = _services.GetRequiredService<BackupService>();
        // A PIN other than the manager's fails; the initial PIN succeeds.
        Assert.False(sauvegardes.Restaurer(fichier, "Gérant", "9999").Succes);
        var (succes, message) = sauvegardes.Restaurer(fichier, "Gérant", DbInitializer.PinInitial);
        Assert.True(succes, message);
        // Clearing the pools keeps the next context from reusing a connection opened before the
        // restore.
        Npgsql.NpgsqlConnection.ClearAllPools();
        using (var db = Db()) Assert.False(db.Patients.Any(p => p.Nom == "Après"));
        Directory.Delete(dossier, true);
    }
}
