/*
 * Backs a settings screen that first reloads the clinic identity through ParametresService and
 * then fills observable lists for practitioners, per-act material kits and user accounts. For
 * sessions allowed "utilisateurs", it also fills the activity log and the workstations registered
 * with the server. Most commands open a short-lived DbContext from the factory, write one change,
 * then rebuild the matching collection wholesale, so bound lists show what the database holds
 * rather than being edited in place. Several changes are written to the activity log through
 * AuditService, and each section reports outcomes through its own message string. Backup and
 * restore go through BackupService; restore runs off the UI thread after a warning box and a
 * manager confirmation window.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class ParametresViewModel : ObservableObject
{
    /// <summary>
    /// Holds the current settings in Courant; Load asks it to reload the identity from the
    /// database, and Enregistrer hands it the new values.
    /// </summary>
    private readonly ParametresService _service;
    private readonly BackupService _backup;
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;
    private readonly AuditService _audit;
    /// <summary>
    /// Supplies the licence mode, the pilot machine id and the authorised seat count used by
    /// EstPcPrincipal and ChargerPostes.
    /// </summary>
    private readonly DalbeDor.App.Services.LicenseService _licence;
    private readonly DalbeDor.Commun.ConfigServeur _serveur;

    /// <summary>
    /// RestaurerBase requires this to be true, together with the manager permission.
    /// </summary>
    public bool EstPcPrincipal => _licence.Mode == DalbeDor.Commun.ModeLicence.PcPrincipal;

    /// <summary>
    /// Each change runs OnUtilisateurSelChanged, which rebuilds the permission checkboxes from the
    /// selected user's stored list.
    /// </summary>
    [ObservableProperty] private DalbeDor.Domain.Entities.Utilisateur? utilisateurSel;
    [ObservableProperty] private bool userSelectionne;

    /// <summary>
    /// Read against the live session on every access. Load uses it to decide whether the journal
    /// and workstations are loaded, and SaisirCode and ChangerPoste do nothing without it.
    /// </summary>
    public bool PeutGererUtilisateurs => _session.Peut("utilisateurs");
    /// <summary>
    /// Every RoleUtilisateur value, returned as a plain Array for the role picker to bind to.
    /// </summary>
    public Array RolesDisponibles => Enum.GetValues<DalbeDor.Domain.Enums.RoleUtilisateur>();

    // ---- Postes reliés au serveur ----
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<PosteItem> postes = new();
    /// <summary>
    /// Set by ChargerPostes from the first Cabinet row by Id, as address then PC name, or empty
    /// when there is no row.
    /// </summary>
    [ObservableProperty] private string adressePilote = "";
    [ObservableProperty] private string resumePostes = "";
    [ObservableProperty] private string messagePostes = "";

    // ---- Journal d'activité ----
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<JournalItem> journal = new();
    [ObservableProperty] private string messageJournal = "";
    /// <summary>
    /// Shows at most the 200 most recent entries, newest first, dated to the minute; the CSV export
    /// takes the full history with seconds.
    /// </summary>
    private void ChargerJournal()
    {
        using var db = _factory.CreateDbContext();
        // Sorting happens before Take, so the 200 rows kept are the newest, not an arbitrary
        // subset.
        var actions = db.JournalActions.OrderByDescending(j => j.Date).Take(200).ToList();
        Journal = new System.Collections.ObjectModel.ObservableCollection<JournalItem>(actions.Select(j =>
            new JournalItem
            {
                Date = j.Date.ToString("dd/MM/yyyy HH:mm"),
                Utilisateur = j.Utilisateur,
                Action = j.Action,
                Details = j.Details ?? ""
            }));
    }

    [RelayCommand]
    private void RafraichirJournal() => ChargerJournal();

    /// <summary>
    /// Export Excel/CSV du journal — tout l'historique, un fichier CSV à double-cliquer
    /// pour l'ouvrir dans Excel (BOM UTF-8 pour que les accents passent bien).
    /// </summary>
    [RelayCommand]
    private void ExporterJournal()
    {
        // The proposed file name carries today's local date; the .txt filter only changes the
        // extension, and the content is the same CSV.
        var dialogue = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter le journal d'activité",
            FileName = $"Journal-DalbeDor-{DateTime.Now:yyyy-MM-dd}.csv",
            DefaultExt = ".csv",
            Filter = "Fichier Excel (*.csv)|*.csv|Fichier texte (*.txt)|*.txt"
        };
        // Cancelling leaves no file and no log entry.
        if (dialogue.ShowDialog() != true) return;
        try
        {
            // Any failure in writing, logging or opening the file lands in the catch, so a file
            // that was written but could not be opened still ends with the warning message.
            var nombre = EcrireJournal(dialogue.FileName);
            MessageJournal = $"✓ {nombre} ligne(s) exportée(s).";
            // UseShellExecute hands the path to the shell, which opens it with whatever program is
            // associated with its extension.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dialogue.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageJournal = "⚠ Export impossible : " + ex.Message; }
    }

    /// <summary>Écrit tout le journal dans le fichier CSV et inscrit l'export au journal ; rend le nombre de lignes.</summary>
    internal int EcrireJournal(string fichier)
    {
        using var db = _factory.CreateDbContext();
        // Every row, newest first; nothing is paged, so a large log is built entirely in memory
        // before writing.
        var actions = db.JournalActions.OrderByDescending(j => j.Date).ToList();
        var csv = new StringBuilder();
        // The header uses the same semicolon delimiter as the rows; each field passes through Csv
        // so a semicolon inside a value does not shift columns.
        csv.AppendLine("Date de saisie;Utilisateur;Action;Details");
        foreach (var a in actions)
            csv.AppendLine(string.Join(";",
                Csv(a.Date.ToString("dd/MM/yyyy HH:mm:ss")), Csv(a.Utilisateur),
                Csv(a.Action), Csv(a.Details ?? "")));
        // BOM en tête : Excel sait que c'est de l'UTF-8 (accents corrects).
        File.WriteAllText(fichier, csv.ToString(), new UTF8Encoding(true));
        // The export is logged only after the write succeeds, so the returned count never includes
        // this new entry.
        _audit.Log("Journal exporté", $"{actions.Count} ligne(s) vers {Path.GetFileName(fichier)}");
        return actions.Count;
    }

    /// <summary>
    /// Doubles every quote, turns CR and LF into spaces so each record stays on one line, and wraps
    /// the value in quotes only when it holds a semicolon or quote. Example: a;"b" becomes a;""b""
    /// and then "a;""b""". Null gives an empty field.
    /// </summary>
    private static string Csv(string valeur)
    {
        var v = (valeur ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ");
        return v.Contains(';') || v.Contains('"') ? $"\"{v}\"" : v;
    }

    private void ChargerUtilisateurs()
    {
        // Ordered by the numeric order of the role enum, then by name.
        using var db = _factory.CreateDbContext();
        Utilisateurs = new ObservableCollection<DalbeDor.Domain.Entities.Utilisateur>(
            db.Utilisateurs.OrderBy(u => u.Role).ThenBy(u => u.Nom).ToList());
    }

    [RelayCommand]
    private void AjouterUtilisateur()
    {
        // Both checks run before any database work; on failure the form keeps its input so it can
        // be corrected.
        if (string.IsNullOrWhiteSpace(NouvelUserNom))
        { MessageUsers = "⚠ Nom obligatoire."; return; }
        // Only the trimmed length is tested, so any four or more characters pass this check.
        if (string.IsNullOrWhiteSpace(NouvelUserPin) || NouvelUserPin.Trim().Length < 4)
        { MessageUsers = "⚠ Code PIN d'au moins 4 chiffres."; return; }
        using var db = _factory.CreateDbContext();
        // Only the hash of the PIN is stored, and the initial permission list comes from the
        // role's defaults rather than from the checkboxes.
        db.Utilisateurs.Add(new DalbeDor.Domain.Entities.Utilisateur
        {
            Nom = NouvelUserNom.Trim(), Role = NouvelUserRole,
            CodePinHash = DalbeDor.Domain.Securite.HashPin(NouvelUserPin.Trim()),
            Permissions = DalbeDor.Domain.Securite.PermissionsParDefaut(NouvelUserRole),
            Actif = true, DoitChangerPin = true // l'utilisateur choisira son propre PIN à la première connexion
        });
        db.SaveChanges();
        // Logged before the fields are cleared on the next line, otherwise the entry would record
        // an empty name.
        _audit.Log("Création utilisateur", $"{NouvelUserNom.Trim()} ({NouvelUserRole})");
        NouvelUserNom = ""; NouvelUserPin = "";
        MessageUsers = "✓ Utilisateur créé. Il devra choisir son propre code PIN à la première connexion.";
        ChargerUtilisateurs();
    }

    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<DalbeDor.Domain.Entities.Utilisateur> utilisateurs = new();
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<PermItem> permissions = new();
    [ObservableProperty] private string nouvelUserNom = "";
    [ObservableProperty] private DalbeDor.Domain.Enums.RoleUtilisateur nouvelUserRole = DalbeDor.Domain.Enums.RoleUtilisateur.Assistante;
    [ObservableProperty] private string nouvelUserPin = "";
    [ObservableProperty] private string messageUsers = "";

    /// <summary>Enregistre les cases cochées comme permissions de l'utilisateur sélectionné.</summary>
    [RelayCommand]
    private void EnregistrerPermissions()
    {
        // Id and name are copied first; the saved value is the comma-joined keys of the checked
        // boxes, an empty string when none is checked.
        if (UtilisateurSel is null) return;
        var id = UtilisateurSel.Id; var nom = UtilisateurSel.Nom;
        var cles = string.Join(",", Permissions.Where(p => p.Actif).Select(p => p.Cle));
        using (var db = _factory.CreateDbContext())
        {
            var u = db.Utilisateurs.Find(id);
            if (u is not null) { u.Permissions = cles; db.SaveChanges(); }
        }
        _audit.Log("Modification des permissions", nom);
        MessageUsers = "✓ Permissions enregistrées.";
        ChargerUtilisateurs();
    }

    /// <summary>Charge les permissions de l'utilisateur sélectionné à partir de son profil.</summary>
    partial void OnUtilisateurSelChanged(DalbeDor.Domain.Entities.Utilisateur? value)
    {
        // Drives the visibility of the per-user panel; a null selection also empties the checkbox
        // list.
        UserSelectionne = value is not null;
        if (value is null) { Permissions = new(); return; }

        // Example: "a, b,,c" splits to a, " b", c after empty entries are dropped, then trims to
        // the set {a, b, c}.
        var actives = (value.Permissions ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).ToHashSet();
        // One checkbox per key in Securite.Toutes, in that order. A stored key missing from Toutes
        // is not shown and disappears at the next EnregistrerPermissions, which saves only the
        // listed boxes.
        Permissions = new System.Collections.ObjectModel.ObservableCollection<PermItem>(
            DalbeDor.Domain.Securite.Toutes.Select(c => new PermItem
            {
                Cle = c, Libelle = DalbeDor.Domain.Securite.Libelle(c), Actif = actives.Contains(c)
            }));
    }

    [RelayCommand]
    private void BasculerActifUser(DalbeDor.Domain.Entities.Utilisateur? u)
    {
        // Works on a fresh copy found by Id, so a stale row in the list cannot overwrite other
        // columns.
        if (u is null) return;
        using var db = _factory.CreateDbContext();
        var entite = db.Utilisateurs.Find(u.Id);
        if (entite is not null)
        {
            // Éviter de désactiver le dernier gérant
            if (entite.Actif && entite.Role == DalbeDor.Domain.Enums.RoleUtilisateur.Gerant
                && db.Utilisateurs.Count(g => g.Role == DalbeDor.Domain.Enums.RoleUtilisateur.Gerant && g.Actif) <= 1)
            { MessageUsers = "⚠ Impossible de désactiver le dernier gérant."; return; }
            // The early return above skips the reload, leaving the list as it was with the warning
            // shown.
            entite.Actif = !entite.Actif;
            db.SaveChanges();
        }
        ChargerUtilisateurs();
    }

    /// <summary>On remet le PIN à une valeur provisoire tirée au hasard, l'utilisateur en choisira un nouveau.</summary>
    [RelayCommand]
    private void ReinitialiserPin(DalbeDor.Domain.Entities.Utilisateur? u)
    {
        if (u is null) return;
        // GetInt32(10000) yields 0 to 9999, and D4 pads it, e.g. 42 becomes "0042", so the
        // provisional PIN always has exactly four digits.
        var provisoire = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10000).ToString("D4");
        using var db = _factory.CreateDbContext();
        var entite = db.Utilisateurs.Find(u.Id);
        if (entite is not null)
        {
            // The new hash and the forced change are saved together, so the provisional code works
            // only until the user replaces it.
            entite.CodePinHash = DalbeDor.Domain.Securite.HashPin(provisoire);
            entite.DoitChangerPin = true;
            db.SaveChanges();
        }
        _audit.Log("Réinitialisation du PIN", u.Nom);
        // The provisional code appears in clear only in this message, for the manager to pass on;
        // the database keeps just its hash.
        MessageUsers = $"✓ PIN de « {u.Nom} » réinitialisé ({provisoire}). L'utilisateur devra le changer à la connexion.";
    }

    /// <summary>
    /// Bound to the identity form, filled by Load and written back by Enregistrer.
    /// </summary>
    [ObservableProperty] private string nomCabinet = "";
    [ObservableProperty] private string adresse = "";
    [ObservableProperty] private string telephone = "";
    [ObservableProperty] private string praticien = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private string messageBackup = "";
    /// <summary>
    /// Actes and ArticlesDispo feed the two kit pickers; KitQuantite is free text that is checked
    /// only in AjouterKit.
    /// </summary>
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<DalbeDor.Domain.Entities.Acte> actes = new();
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<DalbeDor.Domain.Entities.Article> articlesDispo = new();
    [ObservableProperty] private DalbeDor.Domain.Entities.Acte? kitActeSel;
    [ObservableProperty] private DalbeDor.Domain.Entities.Article? kitArticleSel;
    [ObservableProperty] private string kitQuantite = "1";
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<KitItem> kits = new();
    [ObservableProperty] private string messageKits = "";
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<PraticienItem> equipe = new();
    [ObservableProperty] private string nouveauNom = "";
    [ObservableProperty] private string nouveauPrenom = "";
    [ObservableProperty] private string nouvelleSpecialite = "";
    [ObservableProperty] private string messageEquipe = "";

    // Palette tournante pour la couleur attribuée à chaque nouveau praticien.
    private static readonly string[] Couleurs =
        { "#2D9CDB", "#27AE60", "#9B51E0", "#F2994A", "#EB5757", "#219653" };

    /// <summary>
    /// The constructor calls Load, so creating the view model already queries the database.
    /// </summary>
    public ParametresViewModel(ParametresService service, BackupService backup, IDbContextFactory<DalbeDorDbContext> factory, SessionService session, AuditService audit, DalbeDor.App.Services.LicenseService licence, DalbeDor.Commun.ConfigServeur serveur)
    { _service = service; _backup = backup; _factory = factory; _session = session; _audit = audit; _licence = licence; _serveur = serveur; Load(); }

    /// <summary>Charge les paramètres enregistrés dans les champs de l'écran.</summary>
    public void Load()
    {
        // If the identity cannot be reloaded, the error is swallowed and the form shows whatever
        // Courant already holds.
        try { _service.ChargerIdentite(_factory); } catch { /* base pas encore joignable : valeurs locales */ }
        var p = _service.Courant;
        NomCabinet = p.NomCabinet; Adresse = p.Adresse;
        Telephone = p.Telephone; Praticien = p.Praticien;
        ChargerEquipe();
        ChargerKits();
        ChargerUtilisateurs();
        // Users without the "utilisateurs" permission keep empty journal and workstation lists.
        if (PeutGererUtilisateurs) { ChargerJournal(); ChargerPostes(); }
    }

    // ---------------- Postes reliés au serveur (rôle gérant) ----------------

    /// <summary>
    /// Liste des postes reliés : noms de PC, premier et dernier accès, retrait.
    /// </summary>
    [RelayCommand]
    private void ChargerPostes()
    {
        // Any error, including the server-time query, is shown in MessagePostes and leaves the
        // previous list in place.
        try
        {
            using var db = _factory.CreateDbContext();
            var cabinet = db.Cabinet.AsNoTracking().OrderBy(c => c.Id).FirstOrDefault();
            AdressePilote = cabinet is null ? "" : $"{cabinet.AdresseIp}   (PC « {cabinet.NomPc} »)";
            // Each row's MachineId is compared with the pilot id from the licence and with this
            // machine's id to set the role, the "(ce poste)" tag and whether it can be removed.
            var pilote = _licence.PiloteDuCabinet;
            var ici = DalbeDor.Commun.EmpreinteMateriel.MachineId;
            // Every age below is measured from this one server instant, so all workstations
            // classify the same rows the same way.
            var maintenant = HeureServeur(db);
            // Une ligne plus vieille que cela n'utilise plus vraiment sa place : un poste réformé reste
            // inscrit, mais il ne doit pas bloquer l'activation des postes restants.
            var limite = maintenant.AddHours(-72).Ticks;
            // Rows still in use come first (false sorts before true), then rows by when they were
            // first seen.
            var liste = db.Postes.AsNoTracking().OrderBy(x => x.Retire).ThenBy(x => x.PremierTicks).ToList();
            // Example with the 72-hour limit: contact 10 min ago shows "en ligne", 5 h ago shows
            // "vu il y a 5 h", and 80 h ago shows the absent text, marked as a freed seat unless
            // the row is the pilot.
            Postes = new ObservableCollection<PosteItem>(liste.Select(x => new PosteItem
            {
                Id = x.Id,
                NomPc = x.NomPc + (x.MachineId == ici ? "  (ce poste)" : ""),
                Utilisateur = x.DernierUtilisateur ?? "—",
                // Le pilote garde sa place même sans contact récent : il n'est jamais « place libérée ».
                Presence = x.Retire ? "retiré"
                    : x.DernierContactTicks < limite
                        ? (x.MachineId == pilote ? "absent depuis plus de 72 h" : "absent depuis plus de 72 h (place libérée)")
                        : Depuis(maintenant - new DateTime(x.DernierContactTicks, DateTimeKind.Utc)),
                Role = x.MachineId == pilote ? "PC principal" : "Poste",
                Retire = x.Retire,
                PeutRetirer = !x.Retire && x.MachineId != pilote && x.MachineId != ici
            }));
            // Counts rows that are not retired and are either seen within 72 h or are the pilot.
            // Example: pilot silent for a week, two posts seen today and one silent for 4 days
            // gives 3.
            var actifs = liste.Count(x => !x.Retire && (x.DernierContactTicks >= limite || x.MachineId == pilote));
            // A seat count of 0 means the licence has no limit.
            ResumePostes = _licence.PostesAutorises == 0
                ? $"{actifs} poste(s) actif(s) — licence sans limite de postes."
                : $"{actifs} poste(s) actif(s) sur {_licence.PostesAutorises} prévus par la licence.";
        }
        catch (Exception ex) { MessagePostes = "⚠ " + ex.Message; }
    }

    /// <summary>Heure du serveur, celle des postes (l'horloge de chaque PC peut être fausse).</summary>
    private static DateTime HeureServeur(DalbeDorDbContext db)
    {
        // Reuses the context's own connection, opening it only if it is closed, so the scalar
        // query runs without a second connection.
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) db.Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The SQL returns the database's current time converted to UTC without a zone, which is
        // why the result is tagged Utc.
        cmd.CommandText = "SELECT (now() AT TIME ZONE 'UTC')";
        return DateTime.SpecifyKind(Convert.ToDateTime(cmd.ExecuteScalar()), DateTimeKind.Utc);
    }

    /// <summary>
    /// Under 30 min gives online, under 1 h whole minutes, under 24 h whole hours, otherwise whole
    /// days, all truncated: 95 min gives 1 h, 50 h gives 2 j.
    /// </summary>
    private static string Depuis(TimeSpan d)
        => d.TotalMinutes < 30 ? "en ligne"
         : d.TotalHours < 1 ? $"vu il y a {(int)d.TotalMinutes} min"
         : d.TotalHours < 24 ? $"vu il y a {(int)d.TotalHours} h"
         : $"vu il y a {(int)d.TotalDays} j";

    [RelayCommand]
    private void RetirerPoste(PosteItem? item) => ChangerPoste(item, retirer: true);

    [RelayCommand]
    private void SaisirCode()
    {
        // Opens the licence window as a modal child of the main window; the list is reloaded only
        // when the dialog reports success.
        if (!PeutGererUtilisateurs) return;
        var fenetre = new LicenseWindow(_licence) { Owner = System.Windows.Application.Current.MainWindow };
        if (fenetre.ShowDialog() == true) ChargerPostes();
    }

    [RelayCommand]
    private void ReintegrerPoste(PosteItem? item) => ChangerPoste(item, retirer: false);

    /// <summary>Retire un poste (sa place de licence se libère) ou le réintègre.</summary>
    private void ChangerPoste(PosteItem? item, bool retirer)
    {
        // Removal trusts PeutRetirer, set at load time to exclude retired rows, the pilot and this
        // machine; reinstating has no such check.
        if (item is null || !PeutGererUtilisateurs) return;
        if (retirer && !item.PeutRetirer) { MessagePostes = "⚠ Ce poste ne peut pas être retiré."; return; }
        try
        {
            using var db = _factory.CreateDbContext();
            var poste = db.Postes.Find(item.Id);
            // The return inside try leaves the method, so the reload at the end is skipped for a
            // missing row.
            if (poste is null) { MessagePostes = "⚠ Poste introuvable."; return; }
            // Removal only flags the row, it never deletes it, which is what lets ReintegrerPoste
            // undo it.
            poste.Retire = retirer;
            db.SaveChanges();
            _audit.Log(retirer ? "Poste retiré" : "Poste réintégré", poste.NomPc);
            MessagePostes = retirer ? $"✓ Poste « {poste.NomPc} » retiré." : $"✓ Poste « {poste.NomPc} » réintégré.";
        }
        catch (Exception ex) { MessagePostes = "⚠ " + ex.Message; }
        // Runs after a successful change or a caught exception, so the list and the counts reflect
        // the database either way.
        ChargerPostes();
    }

    // ---------------- Kits de matériel par acte ----------------

    private void ChargerKits()
    {
        // Reloads both pickers and the kit list, each row joined with its act and article so
        // labels can be shown.
        using var db = _factory.CreateDbContext();
        Actes = new ObservableCollection<DalbeDor.Domain.Entities.Acte>(
            db.Actes.OrderBy(a => a.Libelle).ToList());
        ArticlesDispo = new ObservableCollection<DalbeDor.Domain.Entities.Article>(
            db.Articles.OrderBy(a => a.Nom).ToList());
        var liste = db.KitsActe.Include(k => k.Acte).Include(k => k.Article)
            .OrderBy(k => k.Acte.Libelle).ThenBy(k => k.Article.Nom).ToList();
        // The quantity is shown with at most two decimals in the current culture: 2 shows as "2"
        // and 1.5 as "1.5" or "1,5".
        Kits = new ObservableCollection<KitItem>(liste.Select(k => new KitItem
        {
            Id = k.Id,
            Acte = k.Acte?.Libelle ?? "",
            Article = k.Article?.Nom ?? "",
            Quantite = $"{k.Quantite:0.##}"
        }));
    }

    [RelayCommand]
    private void AjouterKit()
    {
        if (KitActeSel is null || KitArticleSel is null)
        { MessageKits = "⚠ Choisissez un acte et un article."; return; }
        // A comma is turned into a point before parsing with the invariant culture, so "1,5" and
        // "1.5" both give 1.5; zero, negative or non-numeric input is rejected.
        if (!decimal.TryParse((KitQuantite ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var qte) || qte <= 0)
        { MessageKits = "⚠ Quantité invalide."; return; }

        using var db = _factory.CreateDbContext();
        // One kit row per act and article pair; adding the same pair again replaces the quantity
        // instead of adding to it.
        var existant = db.KitsActe.FirstOrDefault(k => k.ActeId == KitActeSel.Id && k.ArticleId == KitArticleSel.Id);
        if (existant is not null) existant.Quantite = qte; // même acte+article : on met la quantité à jour
        else db.KitsActe.Add(new DalbeDor.Domain.Entities.KitActe
        { ActeId = KitActeSel.Id, ArticleId = KitArticleSel.Id, Quantite = qte });
        db.SaveChanges();
        MessageKits = "✓ Kit enregistré.";
        ChargerKits();
    }

    [RelayCommand]
    private void SupprimerKit(KitItem? item)
    {
        // An item already deleted elsewhere is ignored, and the reload then drops it from the
        // list.
        if (item is null) return;
        using var db = _factory.CreateDbContext();
        var k = db.KitsActe.Find(item.Id);
        if (k is not null) { db.KitsActe.Remove(k); db.SaveChanges(); }
        ChargerKits();
    }

    // ---------------- Gestion de l'équipe (praticiens) ----------------

    private void ChargerEquipe()
    {
        using var db = _factory.CreateDbContext();
        // Active practitioners are listed first, then all by surname.
        var praticiens = db.Praticiens
            .OrderByDescending(p => p.Actif)
            .ThenBy(p => p.Nom)
            .ToList();
        Equipe = new ObservableCollection<PraticienItem>(praticiens.Select(p => new PraticienItem
        {
            Id = p.Id,
            NomComplet = p.NomComplet,
            Specialite = p.Specialite ?? "",
            Actif = p.Actif,
            StatutLabel = p.Actif ? "Actif" : "Inactif",
            ActionLabel = p.Actif ? "Désactiver" : "Réactiver"
        }));
    }

    [RelayCommand]
    private void AjouterPraticien()
    {
        var nom = (NouveauNom ?? "").Trim();
        var prenom = (NouveauPrenom ?? "").Trim();
        // Either name may be empty, but not both; values are trimmed first, so whitespace alone
        // counts as empty.
        if (string.IsNullOrWhiteSpace(nom) && string.IsNullOrWhiteSpace(prenom))
        { MessageEquipe = "⚠ Renseignez au moins un nom ou un prénom."; return; }

        using var db = _factory.CreateDbContext();
        // The colour comes from the total number of practitioners, inactive ones included, modulo
        // the palette size: with 7 already stored, index 1 gives the second colour.
        var couleur = Couleurs[db.Praticiens.Count() % Couleurs.Length];
        db.Praticiens.Add(new Praticien
        {
            Nom = nom,
            Prenom = prenom,
            Specialite = string.IsNullOrWhiteSpace(NouvelleSpecialite) ? null : NouvelleSpecialite!.Trim(),
            CouleurHex = couleur,
            Actif = true
        });
        db.SaveChanges();
        NouveauNom = ""; NouveauPrenom = ""; NouvelleSpecialite = "";
        MessageEquipe = "✓ Praticien ajouté — disponible dans l'Agenda et les Ordonnances.";
        ChargerEquipe();
    }

    [RelayCommand]
    private void BasculerActif(PraticienItem? item)
    {
        if (item is null) return;
        using var db = _factory.CreateDbContext();
        var p = db.Praticiens.Find(item.Id);
        if (p is not null)
        {
            // Deactivation only flips Actif; the row and its history stay in the database.
            p.Actif = !p.Actif;
            db.SaveChanges();
            MessageEquipe = p.Actif
                ? $"✓ {p.NomComplet} réactivé."
                : $"✓ {p.NomComplet} désactivé (historique conservé, masqué des listes).";
        }
        ChargerEquipe();
    }

    [RelayCommand]
    private void Enregistrer()
    {
        // On reprend le dossier et le type de poste actuels : on ne les touche pas depuis cet écran.
        var actuels = _service.Courant;
        try
        {
            // A blank cabinet name falls back to "Cabinet Dentaire", the other fields are trimmed
            // with null treated as empty, and the four fields this screen does not edit are copied
            // from Courant.
            _service.Enregistrer(new Parametres
            {
                NomCabinet = string.IsNullOrWhiteSpace(NomCabinet) ? "Cabinet Dentaire" : NomCabinet.Trim(),
                Adresse = (Adresse ?? "").Trim(),
                Telephone = (Telephone ?? "").Trim(),
                Praticien = (Praticien ?? "").Trim(),
                Langue = actuels.Langue,
                DossierDonnees = actuels.DossierDonnees,
                TypePoste = actuels.TypePoste,
                AdresseKiosque = actuels.AdresseKiosque
            });
            // Shown only when the service call returns without throwing; any exception is reported
            // as an unreachable main PC.
            Message = "✓ Paramètres enregistrés pour tous les postes (appliqués aux prochains PDF).";
        }
        catch (Exception ex)
        {
            // Hors ligne : on l'annonce plutôt que d'afficher un faux « enregistré ».
            Message = "⚠ Paramètres NON enregistrés : le PC principal ne répond pas. " +
                      "Réessayez quand il sera joignable. (" + ex.Message + ")";
        }
    }

    [RelayCommand]
    private void EnvoyerSupport()
    {
        // Opens the support window as a modal child of the main window and ignores its result.
        var fenetre = new SupportWindow { Owner = System.Windows.Application.Current.MainWindow };
        fenetre.ShowDialog();
    }

    [RelayCommand]
    private void SauvegarderBase()
    {
        // Nothing happens on cancel; the path returned by Sauvegarder is shown as confirmation.
        var dialogue = new Microsoft.Win32.OpenFolderDialog { Title = "Choisir le dossier de sauvegarde" };
        if (dialogue.ShowDialog() == true)
        {
            try
            {
                var chemin = _backup.Sauvegarder(dialogue.FolderName);
                MessageBackup = "✓ Sauvegarde créée : " + chemin;
            }
            catch (Exception ex) { MessageBackup = "⚠ " + ex.Message; }
        }
    }

    [RelayCommand]
    private async Task RestaurerBase()
    {
        // Both the licence mode and the session permission are required before any dialog opens.
        if (!EstPcPrincipal || !PeutGererUtilisateurs)
        { MessageBackup = "⚠ La restauration se lance depuis le PC principal, avec un compte gérant."; return; }
        var dialogue = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choisir une sauvegarde",
            InitialDirectory = Directory.Exists(DalbeDor.Commun.Chemins.Sauvegardes)
                ? DalbeDor.Commun.Chemins.Sauvegardes : null,
            Filter = "Sauvegarde DalbeDor (*.dfsauv)|*.dfsauv|Tous les fichiers (*.*)|*.*"
        };
        if (dialogue.ShowDialog() != true) return;

        // Anything other than Yes stops here, before credentials are requested.
        if (MessageBox.Show(
                "Restaurer cette sauvegarde ?\n\n" +
                "Elle REMPLACE les données actuelles de tous les postes du cabinet. Une copie de " +
                "sécurité de l'état actuel est faite juste avant.\n\nDemandez aux autres postes " +
                "d'enregistrer leur travail : ils seront déconnectés pendant l'opération.",
                "DalbeDor — restauration", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        // On redemande l'identifiant et le code PIN d'un gérant avant de restaurer.
        var confirmation = new ConfirmationGerantWindow(
            "La restauration remplace les données de tous les postes. Confirmez avec " +
            "votre identifiant et votre code PIN de gérant.",
            _session.NomUtilisateur)
        { Owner = System.Windows.Application.Current.MainWindow };
        // The name and PIN entered here go straight to BackupService.Restaurer along with the
        // file.
        if (confirmation.ShowDialog() != true) return;
        var identifiant = confirmation.Identifiant;
        var pin = confirmation.Pin;

        // La restauration tourne hors du fil de l'interface.
        MessageBackup = "Restauration en cours… ne fermez pas DalbeDor.";
        // The path is read on the UI thread before the work moves to a background thread.
        var fichier = dialogue.FileName;
        try
        {
            // Restaurer reports its own failures as a false flag with a message; only thrown
            // exceptions reach the catch below.
            var (ok, message) = await Task.Run(() => _backup.Restaurer(fichier, identifiant, pin));
            // On failure nothing is logged and the application keeps running.
            if (!ok) { MessageBackup = "⚠ " + message; return; }
            // After a successful restore the operation is logged and the user is told, then the
            // application restarts.
            _audit.Log("Restauration de sauvegarde", Path.GetFileName(fichier));
            MessageBox.Show(message + "\n\nDalbeDor va redémarrer.", "DalbeDor",
                MessageBoxButton.OK, MessageBoxImage.Information);
            App.Redemarrer();
        }
        catch (Exception ex) { MessageBackup = "⚠ Le PC principal ne répond pas : " + ex.Message; }
    }
}
