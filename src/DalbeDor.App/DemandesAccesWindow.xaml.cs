using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;

namespace DalbeDor.App;

/// <summary>
/// Le PC principal (gérant) traite ici les demandes d'accès envoyées par les postes.
/// </summary>
public partial class DemandesAccesWindow : Window
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly DalbeDor.App.Services.AuditService? _audit;
    private readonly System.Windows.Threading.DispatcherTimer _actualisation = new()
    {
        Interval = TimeSpan.FromSeconds(4)
    };

    private DemandeAcces? _courante;
    // Garde de réentrance : le timer peut déclencher un Actualiser pendant qu'un précédent
    // appel attend encore la base ; on ne reconstruit jamais la liste en double.
    private bool _actualisationEnCours;

    // Vrai pendant qu'on modifie la sélection par programme (réactualisation de fond) :
    // l'événement SelectionChanged qui en résulte ne doit pas masquer l'alerte affichée.
    private bool _selectionProgrammee;

    // Vrai quand la demande préférée du gérant a disparu : il doit choisir lui-même
    // une autre demande au lieu d'être replacé d'office sur une autre carte.
    private bool _choixRequis;

    private const string AlerteRemplacee =
        "⚠ La demande affichée a été remplacée ou close. Choisissez de nouveau une demande et revérifiez son code.";

    public DemandesAccesWindow(IDbContextFactory<DalbeDorDbContext> factory,
                               DalbeDor.App.Services.AuditService? audit = null)
    {
        InitializeComponent();
        _factory = factory;
        _audit = audit;
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        Charger();
        // Auto-actualisation : les nouvelles demandes des postes apparaissent sans
        // fermer/rouvrir la fenêtre. Une erreur ponctuelle ne doit pas tuer le timer.
        _actualisation.Tick += (_, _) => Actualiser();
        _actualisation.Start();
        Closed += (_, _) => _actualisation.Stop();
    }

    /// <summary>Relit les demandes en attente et met la liste à jour.</summary>
    private async void Actualiser()
    {
        if (_actualisationEnCours) return;
        _actualisationEnCours = true;
        try
        {
            // Lecture exécutée hors thread UI.
            var fresh = await Task.Run(() =>
            {
                using var db = _factory.CreateDbContext();
                return db.DemandesAcces
                         .Where(d => d.Statut == StatutDemandeAcces.EnAttente)
                         .OrderBy(d => d.DateDemande)
                         .ToList();
            });
            _actualisation.Interval = TimeSpan.FromSeconds(4);
            if (!IsLoaded) return;

            // The lists are compared only on (Id, code) pairs, in order. A change to any other
            // field of a pending request leaves the displayed list and the form untouched.
            if (LstDemandes.ItemsSource is List<DemandeAcces> anciennes &&
                anciennes.Select(d => (d.Id, d.CodeVerification))
                    .SequenceEqual(fresh.Select(d => (d.Id, d.CodeVerification))))
                return; // Rien n'a changé → on ne touche surtout pas à un formulaire en cours de saisie.

            // On retient la demande actuellement affichée et ce que le gérant a commencé à saisir,
            // pour ne pas le faire repartir à zéro quand un autre poste ajoute une demande.
            var idSave = _courante?.Id;
            // Replacing the list and reselecting raises Demande_Changee, which overwrites the
            // identifier, draws a new PIN and clears existing-account mode. These copies are put
            // back below.
            var codeSave = _courante?.CodeVerification;
            var identifiantSave = TxtIdentifiant.Text;
            var pinSave = TxtPin.Text;
            var roleIndexSave = CboRole.SelectedIndex;
            // Le mode « compte existant » et son choix de compte doivent survivre au même
            // réalignement : sans cela, cocher la case alors qu’un autre poste soumet une
            // demande la ramènerait silencieusement sur « nouveau compte ».
            var modeExistantSave = ChkExistant.IsChecked == true;
            var comboExistantSource = CboExistant.ItemsSource;
            var compteExistantSave = CboExistant.SelectedItem;
            var messageSave = TxtMessage.Text;

            // This is set before ItemsSource is replaced, because replacing it raises
            // SelectionChanged. Without the flag, that handler would clear the message and reset
            // _choixRequis.
            _selectionProgrammee = true;
            try
            {
                LstDemandes.ItemsSource = fresh;
                TxtVide.Visibility = fresh.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // On retrouve la demande affichée par son identifiant (la liste a pu se
                // recomposer).
                var retrouvee = fresh.FirstOrDefault(d => idSave is not null && d.Id == idSave);
                // No request was displayed. Auto-selection happens only while no explicit choice
                // is pending.
                if (idSave is null)
                {
                    // Aucun choix volontaire : réalignement silencieux
                    if (!_choixRequis)
                    {
                        // On an empty list this selects null, and Demande_Changee then disables
                        // the form.
                        LstDemandes.SelectedItem = fresh.FirstOrDefault();
                        TxtMessage.Text = "";
                    }
                    // Un choix est attendu : on se contente d'avertir le gérant.
                    else if (fresh.Count > 0) TxtMessage.Text = AlerteRemplacee;
                }
                else if (retrouvee is null)
                {
                    // Préférée disparue (acceptée ou refusée ailleurs) → choix requis.
                    LstDemandes.SelectedItem = null;
                    _choixRequis = true;
                    TxtMessage.Text = fresh.Count > 0 ? AlerteRemplacee : "";
                }
                else
                {
                    // This is a new object from the fresh list, so SelectionChanged fires and
                    // resets the form before the restore below.
                    LstDemandes.SelectedItem = retrouvee;
                    // Le code du poste peut changer si le demandeur a refait sa demande après
                    // une déconnexion : dans ce cas on repasse en vérification obligatoire.
                    if (retrouvee.CodeVerification == codeSave)
                    {
                        TxtIdentifiant.Text = identifiantSave;
                        TxtPin.Text = pinSave;
                        CboRole.SelectedIndex = roleIndexSave;
                        // On restaure la liste des comptes et le compte choisi.
                        if (modeExistantSave)
                        {
                            // The source is restored before checking the box, so Existant_Change
                            // finds it non-null. It then neither queries again nor re-picks the
                            // account by name.
                            CboExistant.ItemsSource = comboExistantSource;
                            ChkExistant.IsChecked = true;
                            CboExistant.SelectedItem = compteExistantSave;
                        }
                        TxtMessage.Text = messageSave;
                    }
                    else
                    {
                        TxtMessage.Text =
                            "⚠ Le code de cette demande vient de changer (le poste a refait sa demande) : comparez-le de nouveau avant d'accorder.";
                        BtnAccorder.IsEnabled = false;
                        // The delay continuation runs off the UI thread, hence Dispatcher.Invoke.
                        // The button only goes back to the form's enabled state, and only if that
                        // same request is still current.
                        var demande = retrouvee.Id;
                        // On ne réactive le bouton que si la même demande est toujours affichée.
                        Task.Delay(3000).ContinueWith(_ => Dispatcher.Invoke(() =>
                        {
                            if (_courante?.Id == demande)
                                BtnAccorder.IsEnabled = PanForm.IsEnabled;
                        }));
                    }
                }
            }
            finally { _selectionProgrammee = false; }

            // This runs after the programmatic-selection block. An empty list always ends with no
            // current request and no pending choice.
            if (fresh.Count == 0)
            {
                PanForm.IsEnabled = false;
                _courante = null;
                _choixRequis = false;
                TxtTitre.Text = "Aucune demande en attente";
                TxtSouhait.Text = "";
            }
        }
        catch
        {
            // Réseau momentanément indisponible : on ralentit à 30 s, le rythme normal
            // reprend dès la prochaine réussite.
            _actualisation.Interval = TimeSpan.FromSeconds(30);
        }
        finally { _actualisationEnCours = false; }
    }

    /// <summary>
    /// With selectionnerPremiere false, nothing is auto-selected and a choice is required. Used
    /// after a failed grant so the manager must pick again and recheck the code.
    /// </summary>
    private void Charger(bool selectionnerPremiere = true)
    {
        List<DemandeAcces> liste;
        try
        {
            using var db = _factory.CreateDbContext();
            liste = db.DemandesAcces
                      .Where(d => d.Statut == StatutDemandeAcces.EnAttente)
                      .OrderBy(d => d.DateDemande)
                      .ToList();
        }
        catch (Exception ex)
        {
            // On a read failure the previous list and selection stay in place.
            TxtMessage.Text = "⚠ Le PC principal ne répond pas : " + ex.Message;
            return;
        }

        _selectionProgrammee = true;
        try
        {
            LstDemandes.ItemsSource = liste;
            TxtVide.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (liste.Count > 0 && selectionnerPremiere)
            {
                _choixRequis = false;
                LstDemandes.SelectedIndex = 0;
                TxtMessage.Text = "";
            }
            else if (liste.Count > 0) _choixRequis = true;
            else
            {
                PanForm.IsEnabled = false;
                _courante = null;
                _choixRequis = false;
                TxtTitre.Text = "Aucune demande en attente";
                TxtSouhait.Text = "";
            }
        }
        finally { _selectionProgrammee = false; }
    }

    private void Demande_Changee(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // _courante follows every selection change, including programmatic ones; only the message
        // and the choice flag depend on who made it.
        _courante = LstDemandes.SelectedItem as DemandeAcces;
        if (!_selectionProgrammee)
        {
            TxtMessage.Text = "";
            if (_courante is not null) _choixRequis = false;
        }

        // Every selection resets existing-account mode. This is why Actualiser saves and restores
        // it.
        ChkExistant.IsChecked = false;
        CboExistant.ItemsSource = null;
        CboExistant.SelectedItem = null;

        BtnRefuser.IsEnabled = _courante is not null;
        if (_courante is null)
        {
            PanForm.IsEnabled = false;
            BtnAccorder.IsEnabled = false;
            return;
        }

        // Par défaut, l'identifiant de connexion proposé est le nom de la demande.
        PanForm.IsEnabled = true;
        TxtTitre.Text = "Accès pour " + _courante.NomDemandeur;
        TxtSouhait.Text = $"Poste « {_courante.NomPoste} »"
                        + (string.IsNullOrEmpty(_courante.AdresseReseau) ? "" : $" ({_courante.AdresseReseau})")
                        + " · fonction souhaitée : " + Libelle(_courante.RoleSouhaite);
        // The code is shown in two groups split after its third character, e.g. "ABCDEF" becomes
        // "ABC DEF".
        TxtCodeVerification.Text = !string.IsNullOrEmpty(_courante.CodeVerification)
            ? _courante.CodeVerification[..3] + " " + _courante.CodeVerification[3..]
            : "en attente du poste…";
        // A request carrying a station key cannot be granted until its verification code has
        // arrived. A request without a key skips the code check entirely.
        BrdCode.Visibility = string.IsNullOrEmpty(_courante.ClePoste) ? Visibility.Collapsed : Visibility.Visible;
        PanForm.IsEnabled = string.IsNullOrEmpty(_courante.ClePoste) || !string.IsNullOrEmpty(_courante.CodeVerification);
        BtnAccorder.IsEnabled = PanForm.IsEnabled;
        TxtIdentifiant.Text = _courante.NomDemandeur;
        // Index 0 = Assistante, 1 = Praticien, 2 = Gerant. This must match the mapping in
        // AccorderAcces.
        CboRole.SelectedIndex = _courante.RoleSouhaite == RoleUtilisateur.Gerant ? 2
                              : _courante.RoleSouhaite == RoleUtilisateur.Praticien ? 1 : 0;
        // A new PIN is drawn on every selection change, which is why a background refresh restores
        // the one already shown.
        TxtPin.Text = PinAleatoire();
    }

    private static string Libelle(RoleUtilisateur r) => r switch
    {
        RoleUtilisateur.Gerant => "Gérant",
        RoleUtilisateur.Praticien => "Praticien",
        _ => "Assistante"
    };

    /// <summary>Code PIN généré au hasard, écarté des suites trop évidentes.</summary>
    private static string PinAleatoire()
    {
        string pin;
        // Cryptographic RNG. The upper bound is exclusive, so the value is always four digits from
        // 1000 to 9999.
        do { pin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000).ToString(); }
        while (pin is "1234" or "0000" or "1111" or "2222" or "1122");
        return pin;
    }

    private void Generer_Click(object sender, RoutedEventArgs e) => TxtPin.Text = PinAleatoire();

    private void Existant_Change(object sender, RoutedEventArgs e)
    {
        var existant = ChkExistant.IsChecked == true;
        CboExistant.Visibility = existant ? Visibility.Visible : Visibility.Collapsed;
        PanNouveau.Visibility = existant ? Visibility.Collapsed : Visibility.Visible;
        // Demande_Changee nulls the source, so accounts are read at most once per selected
        // request.
        if (existant && CboExistant.ItemsSource is null)
        {
            try
            {
                using var db = _factory.CreateDbContext();
                CboExistant.ItemsSource = db.Utilisateurs.Where(u => u.Actif).OrderBy(u => u.Nom).ToList();
            }
            catch (Exception ex)
            {
                TxtMessage.Text = "⚠ Le PC principal ne répond pas : " + ex.Message;
                ChkExistant.IsChecked = false;
                return;
            }
            // Preselects the active account whose name matches the requester, ignoring case. If
            // none matches, nothing is selected.
            CboExistant.SelectedItem = ((List<Utilisateur>)CboExistant.ItemsSource)
                .FirstOrDefault(u => _courante is not null
                    && u.Nom.Equals(_courante.NomDemandeur, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void Accorder_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = AccorderAcces();
        if (!ok) { TxtMessage.Text = message; return; }

        MessageBox.Show(message, "DalbeDor", MessageBoxButton.OK, MessageBoxImage.Information);
        Charger();
    }

    /// <summary>
    /// Valide la saisie, crée l'utilisateur et accorde la demande. Retourne
    /// (false, motif) sans rien écrire si la saisie est incorrecte ou si
    /// l'identifiant est déjà pris.
    /// </summary>
    internal (bool ok, string message) AccorderAcces()
    {
        if (_courante is null) return (false, "⚠ Aucune demande sélectionnée.");

        // Mode « compte existant » : on rouvre un compte déjà connu. Aucun nouvel identifiant ni PIN.
        if (ChkExistant.IsChecked == true)
            return AccorderAuCompteExistant();

        var identifiant = TxtIdentifiant.Text.Trim();
        var pin = TxtPin.Text.Trim();

        if (identifiant.Length < 3) return (false, "⚠ L'identifiant doit contenir au moins 3 caractères.");
        if (pin.Length < 4 || !pin.All(char.IsDigit)) return (false, "⚠ Le code PIN doit contenir 4 à 8 chiffres.");

        // Le rôle imposé par le PC principal (choix libre), pas celui demandé par le poste.
        var role = CboRole.SelectedIndex == 1 ? RoleUtilisateur.Praticien
                 : CboRole.SelectedIndex == 2 ? RoleUtilisateur.Gerant
                                              : RoleUtilisateur.Assistante;

        // La demande telle qu'elle était affichée au moment du clic.
        var affichee = _courante;
        try
        {
            using var db = _factory.CreateDbContext();
            // A name already in use returns before anything is written.
            if (db.Utilisateurs.Any(u => u.Nom == identifiant))
                return (false, "⚠ Cet identifiant est déjà utilisé. Choisissez-en un autre.");

            // The strategy may run this delegate more than once, so each attempt opens its own
            // context and transaction.
            var accordee = Microsoft.EntityFrameworkCore.ExecutionStrategyExtensions.Execute(
                db.Database.CreateExecutionStrategy(), () =>
            {
                using var dbEssai = _factory.CreateDbContext();
                using var transaction = dbEssai.Database.BeginTransaction();
                // UPDATE conditionnel : la demande ne bascule que si elle n'a pas bougé
                // depuis son affichage.
                var majDemande = dbEssai.DemandesAcces
                    .Where(d => d.Id == affichee.Id && d.Statut == affichee.Statut
                             && d.ClePoste == affichee.ClePoste
                             && d.CodeVerification == affichee.CodeVerification)
                    .ExecuteUpdate(u => u.SetProperty(d => d.Statut, StatutDemandeAcces.Acceptee)
                        .SetProperty(d => d.Identifiant, identifiant).SetProperty(d => d.PinProvisoire, pin));
                // Zero rows means status, key or code changed since display. Returning before the
                // insert leaves the transaction uncommitted, so nothing is written.
                if (majDemande != 1) return false;

                dbEssai.Utilisateurs.Add(new Utilisateur
                {
                    Nom = identifiant,
                    CodePinHash = Securite.HashPin(pin),
                    Role = role,
                    Permissions = Securite.PermissionsParDefaut(role),
                    Actif = true,
                    DateCreation = DateTime.Now
                });
                // The user row and the request's status change are committed together or not at
                // all.
                dbEssai.SaveChanges();
                transaction.Commit();
                return true;
            });
            if (!accordee)
            {
                // Reloads without auto-selection, so the manager must choose and read the new code
                // again.
                Charger(false);
                return (false, "⚠ Cette demande a changé entre-temps (nouvelle demande du poste, nouveau code). Vérifiez le code affiché à nouveau avant d'accorder.");
            }

            _audit?.Log("Accès accordé", $"{identifiant} ({Libelle(role)}) — poste {affichee.NomPoste}");
            return (true, $"Accès accordé à {identifiant}.\n\n"
                        + $"Le poste « {affichee.NomPoste} » recevra "
                        + "ses identifiants dans quelques secondes.");
        }
        catch (Exception ex) { return (false, "⚠ " + ex.Message); }
    }

    /// <summary>
    /// Rouvre un compte existant pour le poste : la demande passe à « acceptée » avec
    /// l'identifiant choisi, sans nouveau compte ni nouveau PIN.
    /// </summary>
    private (bool ok, string message) AccorderAuCompteExistant()
    {
        if (CboExistant.SelectedItem is not Utilisateur compte) return (false, "⚠ Choisissez le compte à rouvrir.");
        // AccorderAcces has already returned when _courante was null.
        var affichee = _courante!;
        try
        {
            using var db = _factory.CreateDbContext();
            // The same conditional match as for a new account, so a request replaced since display
            // is never granted.
            var maj = db.DemandesAcces
                .Where(d => d.Id == affichee.Id && d.Statut == affichee.Statut
                         && d.ClePoste == affichee.ClePoste
                         && d.CodeVerification == affichee.CodeVerification)
                .ExecuteUpdate(u => u.SetProperty(d => d.Statut, StatutDemandeAcces.Acceptee)
                    .SetProperty(d => d.Identifiant, compte.Nom));
            if (maj != 1)
            {
                Charger(false);
                return (false, "⚠ Cette demande a changé entre-temps (nouvelle demande du poste, nouveau code). Vérifiez le code affiché à nouveau avant d'accorder.");
            }
            _audit?.Log("Accès accordé", $"{compte.Nom} (compte existant) — poste {affichee.NomPoste}");
            return (true, $"Accès accordé à {compte.Nom}.\n\nLe poste « {affichee.NomPoste} » se connectera avec le code PIN habituel de ce compte.");
        }
        catch (Exception ex) { return (false, "⚠ " + ex.Message); }
    }

    private void Refuser_Click(object sender, RoutedEventArgs e)
    {
        if (_courante is null) return;
        var refusee = _courante;
        try
        {
            using var db = _factory.CreateDbContext();
            // Only a request still pending is switched to refused; one already handled elsewhere
            // matches no row.
            db.DemandesAcces
                .Where(d => d.Id == refusee.Id && d.Statut == StatutDemandeAcces.EnAttente)
                .ExecuteUpdate(u => u.SetProperty(d => d.Statut, StatutDemandeAcces.Refusee)
                    .SetProperty(d => d.Motif, "Refusée par le gérant."));
            _audit?.Log("Accès refusé", $"{refusee.NomDemandeur} — poste {refusee.NomPoste}");
        }
        catch (Exception ex) { TxtMessage.Text = "⚠ " + ex.Message; return; }
        // The list is reloaded and its first request selected automatically.
        Charger();
    }
}
