/*
 * Backs a WPF patient list and a detail pane for one selected patient. All patients are read into
 * a private cache sorted by surname then first name, and the bound Patients collection is rebuilt
 * from that cache whenever the search text changes. Setting Selection loads one patient into the
 * Edit properties and rebuilds the care, appointment, periodontal and odontogram collections from
 * the database. Each command opens its own short-lived context from the factory, saves, then
 * reloads the list or the detail so the screen matches the stored rows. Saving the patient sheet
 * compares against the "xmin" version captured at load, so edits made meanwhile on another
 * workstation are not overwritten.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Each operation creates and disposes its own context, so no tracked entity outlives a call
    /// and every read sees the rows as currently stored.
    /// </summary>
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    /// <summary>
    /// Used by the certificate, care-sheet and patient-sheet commands; each call returns a file
    /// path that is then opened through the shell.
    /// </summary>
    private readonly PdfService _pdf;

    [ObservableProperty] private ObservableCollection<Patient> patients = new();
    [ObservableProperty] private Patient? selection;
    [ObservableProperty] private string recherche = "";
    /// <summary>
    /// Unfiltered source for Patients, so it must be reloaded after any insert or update or the
    /// list shows stale rows.
    /// </summary>
    private List<Patient> _tousPatients = new();

    // Nouveau patient
    [ObservableProperty] private string nouveauNom = "";
    [ObservableProperty] private string nouveauPrenom = "";
    [ObservableProperty] private string nouveauTelephone = "";
    [ObservableProperty] private string message = "";

    // Détail
    [ObservableProperty] private bool detailVisible;
    /// <summary>
    /// Zero means no patient is open, and every command that needs a patient checks for it before
    /// touching the database.
    /// </summary>
    [ObservableProperty] private int detailId;
    [ObservableProperty] private string editNom = "";
    [ObservableProperty] private string editPrenom = "";
    [ObservableProperty] private string editTelephone = "";
    [ObservableProperty] private string editNotes = "";
    [ObservableProperty] private string editNumeroAssure = "";
    [ObservableProperty] private string editAntecedents = "";
    [ObservableProperty] private string editAllergies = "";
    [ObservableProperty] private bool editDiabete;
    [ObservableProperty] private bool editCardiaque;
    [ObservableProperty] private bool editAnticoagulant;
    [ObservableProperty] private bool editEnceinte;
    [ObservableProperty] private bool alerteVisible;
    [ObservableProperty] private string alerteText = "";
    [ObservableProperty] private string statLine = "";
    [ObservableProperty] private bool aProchainRdv;
    [ObservableProperty] private string prochainRdv = "";

    // Version de la fiche chargée (contrôle de concurrence)
    private uint _versionFiche;

    // Paro
    [ObservableProperty] private ObservableCollection<ParoItem> mesuresParo = new();
    [ObservableProperty] private string paroDent = "";
    /// <summary>
    /// Parsed by AjouterParo, which accepts spaces, dashes, commas or semicolons between the six
    /// values.
    /// </summary>
    [ObservableProperty] private string paroProfondeurs = ""; // "3 2 3 4 3 2"
    [ObservableProperty] private bool paroSaignement;

    // Soins
    [ObservableProperty] private ObservableCollection<SoinItem> soins = new();
    [ObservableProperty] private ObservableCollection<Acte> actesCatalogue = new();
    [ObservableProperty] private Acte? soinActe;
    [ObservableProperty] private string soinDent = "";
    [ObservableProperty] private string soinNote = "";

    // Odontogramme / Historique
    [ObservableProperty] private ObservableCollection<HistoItem> historique = new();
    [ObservableProperty] private ObservableCollection<ToothCell> dentsHaut = new();
    [ObservableProperty] private ObservableCollection<ToothCell> dentsBas = new();
    /// <summary>
    /// FDI numbers in on-screen order, left to right: upper right 18→11, then upper left 21→28; Bas
    /// does the same for the lower teeth, 48→41 then 31→38.
    /// </summary>
    private static readonly int[] Haut = { 18,17,16,15,14,13,12,11,21,22,23,24,25,26,27,28 };
    private static readonly int[] Bas = { 48,47,46,45,44,43,42,41,31,32,33,34,35,36,37,38 };

    // Certificats
    [ObservableProperty] private string certJours = "1";
    [ObservableProperty] private string certMotif = "";

    public PatientsViewModel(IDbContextFactory<DalbeDorDbContext> factory, PdfService pdf)
    { _factory = factory; _pdf = pdf; }

    public void Load()
    {
        // DetailId is captured before the list is rebuilt so the same patient can be reselected
        // among the new instances afterwards.
        int prev = DetailId;
        using (var c = _factory.CreateDbContext())
        {
            _tousPatients = c.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList();
            ActesCatalogue = new ObservableCollection<Acte>(c.Actes.OrderBy(a => a.Libelle).ToList());
        }
        AppliquerFiltre();

        // Conserver l'ouverture du détail après un rechargement
        if (prev != 0)
            Selection = Patients.FirstOrDefault(p => p.Id == prev);
    }

    partial void OnSelectionChanged(Patient? value)
    {
        // The detail is always reloaded from the database by id, never copied from the list
        // object.
        if (value == null) { DetailVisible = false; DetailId = 0; return; }
        ChargerDetail(value.Id);
    }

    partial void OnRechercheChanged(string value) => AppliquerFiltre();

    /// <summary>
    /// Case-insensitive substring match on the full name or the phone; for example "06 12" matches
    /// any phone containing that text, and a blank query shows the whole cache.
    /// </summary>
    private void AppliquerFiltre()
    {
        var q = (Recherche ?? "").Trim();
        var liste = string.IsNullOrEmpty(q) ? _tousPatients
            : _tousPatients.Where(p => p.NomComplet.Contains(q, StringComparison.OrdinalIgnoreCase)
                                       || (p.Telephone ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // The bound collection is replaced, not edited, so the view rebinds to the new list.
        Patients = new ObservableCollection<Patient>(liste);
    }

    /// <summary>
    /// Lighter than Load: the act catalogue is not reread and nothing is reselected, so callers
    /// restore Selection themselves when needed.
    /// </summary>
    private void RechargerListe()
    {
        using (var c = _factory.CreateDbContext())
            _tousPatients = c.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList();
        AppliquerFiltre();
    }

    [RelayCommand]
    private void AjouterPatient()
    {
        // Either name alone is enough; only both blank is rejected.
        if (string.IsNullOrWhiteSpace(NouveauNom) && string.IsNullOrWhiteSpace(NouveauPrenom))
        {
            Message = "⚠ Renseignez au moins un nom ou un prénom."; return;
        }
        using (var c = _factory.CreateDbContext())
        {
            c.Patients.Add(new Patient
            {
                Nom = (NouveauNom ?? "").Trim(),
                Prenom = (NouveauPrenom ?? "").Trim(),
                Telephone = string.IsNullOrWhiteSpace(NouveauTelephone) ? null : NouveauTelephone.Trim()
            });
            c.SaveChanges();
        }
        // Inputs are cleared only after SaveChanges returns; if it throws, the exception
        // propagates and the typed values stay.
        NouveauNom = ""; NouveauPrenom = ""; NouveauTelephone = "";
        Message = "✓ Patient ajouté.";
        // The new patient appears after the reload but is not selected.
        RechargerListe();
    }

    /// <summary>Ouvre la fiche patient donnée.</summary>
    public void OuvrirFiche(int patientId)
    {
        // Clearing the search fires OnRechercheChanged, which refilters, so Patients holds every
        // cached patient before the lookup.
        if (Recherche.Length > 0) Recherche = "";   // affiche toute la liste
        var p = Patients.FirstOrDefault(x => x.Id == patientId);
        // A patient created elsewhere since the last load is missing from the cache, so one reload
        // is tried; if still absent, the selection is left unchanged.
        if (p == null) { RechargerListe(); p = Patients.FirstOrDefault(x => x.Id == patientId); }
        if (p != null) Selection = p;
    }

    /// <summary>
    /// Every read for the pane uses one context; if the row no longer exists the pane is hidden and
    /// the other fields keep their previous values.
    /// </summary>
    private void ChargerDetail(int id)
    {
        using (var c = _factory.CreateDbContext())
        {
            var p = c.Patients.FirstOrDefault(x => x.Id == id);
            if (p == null) { DetailVisible = false; return; }
            DetailId = id;
            DetailVisible = true;
            // Row version at load time; SauvegarderPatient feeds it back as the original value to
            // detect changes made between loading and saving.
            _versionFiche = c.Entry(p).Property<uint>("xmin").CurrentValue;
            EditNom = p.Nom; EditPrenom = p.Prenom; EditTelephone = p.Telephone ?? ""; EditNotes = p.Notes ?? "";
            EditNumeroAssure = p.NumeroAssure ?? ""; EditAntecedents = p.Antecedents ?? ""; EditAllergies = p.Allergies ?? "";
            EditDiabete = p.Diabete; EditCardiaque = p.Cardiaque; EditAnticoagulant = p.Anticoagulant; EditEnceinte = p.Enceinte;

            // Alerte médicale
            var alertes = new List<string>();
            // For example Diabete plus an allergy "pénicilline" gives "⚠ DIABÈTE   ·   ALLERGIE :
            // pénicilline".
            if (p.Diabete) alertes.Add("DIABÈTE");
            if (p.Cardiaque) alertes.Add("CARDIAQUE");
            if (p.Anticoagulant) alertes.Add("ANTICOAGULANT");
            if (p.Enceinte) alertes.Add("GROSSESSE");
            if (!string.IsNullOrWhiteSpace(p.Allergies)) alertes.Add("ALLERGIE : " + p.Allergies.Trim());
            AlerteVisible = alertes.Count > 0;
            AlerteText = alertes.Count > 0 ? "⚠ " + string.Join("   ·   ", alertes) : "";
            // Only the 30 most recent entries; the practitioner is loaded in the same query so its
            // full name can be shown.
            var soinsEntites = c.Soins.Where(s => s.PatientId == id).Include(s => s.Praticien)
                                .OrderByDescending(s => s.Date).Take(30).ToList();
            Soins = new ObservableCollection<SoinItem>(soinsEntites.Select(s => new SoinItem
            {
                Id = s.Id,
                Date = s.Date.ToString("dd/MM/yyyy"),
                Libelle = s.Libelle,
                Dent = s.Dent?.ToString() ?? "—",
                Praticien = s.Praticien?.NomComplet ?? "",
                Note = s.Note ?? ""
            }));

            // Both counts cover every row for the patient, cancelled appointments included.
            int nRdv = c.RendezVous.Count(r => r.PatientId == id);
            int nDevis = c.Devis.Count(d => d.PatientId == id);
            StatLine = $"{nRdv} rendez-vous · {nDevis} devis";

            // Prochain rendez-vous planifié
            var maintenant = DateTime.Now;
            // Earliest appointment starting at or after the local current time, cancelled ones
            // excluded; one that began a minute ago no longer counts.
            var prochain = c.RendezVous.Where(r => r.PatientId == id && r.Debut >= maintenant && r.Statut != StatutRendezVous.Annule)
                .OrderBy(r => r.Debut).FirstOrDefault();
            AProchainRdv = prochain != null;
            // Day and month names follow the current culture; the reason is appended only when one
            // is set.
            ProchainRdv = prochain == null ? "Aucun rendez-vous à venir"
                : $"{prochain.Debut:dddd d MMMM yyyy} à {prochain.Debut:HH:mm}" + (string.IsNullOrWhiteSpace(prochain.Motif) ? "" : "  ·  " + prochain.Motif);

            // Historique des rendez-vous (10 derniers, plus récents en premier)
            var rdvs = c.RendezVous.Where(r => r.PatientId == id).OrderByDescending(r => r.Debut).Take(10).ToList();
            // Statuses are turned into labels by StatutLabel.
            Historique = new ObservableCollection<HistoItem>(rdvs.Select(r => new HistoItem
            {
                Date = r.Debut.ToString("dd/MM/yyyy HH:mm"),
                Motif = r.Motif ?? "",
                Statut = StatutLabel(r.Statut)
            }));

            // Mesures parodontales (40 dernières, plus récentes en premier)
            var mesures = c.MesuresParo.Where(m => m.PatientId == id)
                .OrderByDescending(m => m.Date).ThenBy(m => m.Dent).Take(40).ToList();
            // Sites shows the six depths as two groups of three; for 3 2 3 4 3 2 it gives "3-2-3 /
            // 4-3-2" and ProfMax 4.
            MesuresParo = new ObservableCollection<ParoItem>(mesures.Select(m => new ParoItem
            {
                Id = m.Id,
                Date = m.Date.ToString("dd/MM/yyyy"),
                Dent = m.Dent.ToString(),
                Sites = $"{m.P1}-{m.P2}-{m.P3} / {m.P4}-{m.P5}-{m.P6}",
                ProfMax = Math.Max(Math.Max(Math.Max(m.P1, m.P2), Math.Max(m.P3, m.P4)), Math.Max(m.P5, m.P6)),
                Saignement = m.Saignement ? "🩸 Oui" : "Non"
            }));

            // Reuses the open context so the odontogram is read alongside the rest of the detail.
            ChargerOdontogramme(c, id);
        }
    }

    /// <summary>
    /// A tooth can have several stored states; they are grouped in memory and the one with the
    /// highest Id wins, while teeth with no entry count as Saine.
    /// </summary>
    private void ChargerOdontogramme(DalbeDorDbContext db, int patientId)
    {
        var etats = db.EtatsDent.Where(e => e.PatientId == patientId).ToList()
            .GroupBy(e => e.Numero).ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.Id).First().Etat);
        DentsHaut = new ObservableCollection<ToothCell>(Haut.Select(n => Cell(n, etats)));
        DentsBas = new ObservableCollection<ToothCell>(Bas.Select(n => Cell(n, etats)));
    }

    /// <summary>
    /// Size is the anatomical width and height scaled by Reduction(n); the occlusal square is
    /// centred on its position, e.g. ox 20 with occ 10 gives OccX 15.
    /// </summary>
    private static ToothCell Cell(int n, Dictionary<int, EtatDentaire> etats)
    {
        var e = etats.TryGetValue(n, out var v) ? v : EtatDentaire.Saine;
        var (ox, oy, oa) = Services.AnatomieDentaire.PositionOcclusale(n);
        double occ = Services.AnatomieDentaire.TailleOcclusale(n);
        var taille = Services.AnatomieDentaire.Taille(n);
        var (w, h) = (taille.Width, taille.Height);
        double k = Services.AnatomieDentaire.Reduction(n);
        return new ToothCell
        {
            Numero = n,
            Couleur = Couleur(e),
            EtatLabel = Label(e),
            Forme = Services.AnatomieDentaire.Forme(n),
            Miroir = Services.AnatomieDentaire.Miroir(n),
            Arcade = Services.AnatomieDentaire.CourbeArcade(n),
            // Dents du haut ancrées en bas, dents du bas ancrées en haut
            Ancrage = n / 10 == 1 || n / 10 == 2 ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Top,
            Largeur = w * k,
            Hauteur = h * k,
            Absente = (e == EtatDentaire.Absente),
            Info = $"{n} · {Services.AnatomieDentaire.Nom(n)} — {Label(e)}",
            FormeOcc = Services.AnatomieDentaire.FormeOcclusale(n),
            SillonsOcc = Services.AnatomieDentaire.SillonsOcclusaux(n),
            OccTaille = occ,
            OccAngle = oa,
            OccX = ox - occ / 2,
            OccY = oy - occ / 2
        };
    }

    [RelayCommand]
    private void SauvegarderPatient()
    {
        // With no patient open the command does nothing and shows no message.
        if (DetailId == 0) return;
        int id = DetailId;
        using (var c = _factory.CreateDbContext())
        {
            // The row is read fresh, so unsaved form values are copied onto the current database
            // values.
            var p = c.Patients.Find(id);
            if (p != null)
            {
                // Replaces the fresh version with the one seen when the form was loaded, so if
                // another workstation saved in between SaveChanges raises
                // DbUpdateConcurrencyException instead of overwriting that change.
                c.Entry(p).Property<uint>("xmin").OriginalValue = _versionFiche;
                p.Nom = (EditNom ?? "").Trim();
                p.Prenom = (EditPrenom ?? "").Trim();
                p.Telephone = string.IsNullOrWhiteSpace(EditTelephone) ? null : EditTelephone.Trim();
                p.Notes = string.IsNullOrWhiteSpace(EditNotes) ? null : EditNotes.Trim();
                p.NumeroAssure = string.IsNullOrWhiteSpace(EditNumeroAssure) ? null : EditNumeroAssure.Trim();
                p.Antecedents = string.IsNullOrWhiteSpace(EditAntecedents) ? null : EditAntecedents.Trim();
                p.Allergies = string.IsNullOrWhiteSpace(EditAllergies) ? null : EditAllergies.Trim();
                p.Diabete = EditDiabete; p.Cardiaque = EditCardiaque; p.Anticoagulant = EditAnticoagulant; p.Enceinte = EditEnceinte;
                try
                {
                    c.SaveChanges();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // Reloading discards the form edits and refreshes _versionFiche, so the next
                    // save compares against the newer row.
                    ChargerDetail(id);
                    Message = "⚠ Cette fiche vient d'être modifiée sur un autre poste. Vos modifications n'ont pas été enregistrées : la fiche à jour est affichée, refaites vos changements.";
                    return;
                }
                // Keeps the stored version current so a second save from the same form does not
                // conflict with the first.
                _versionFiche = c.Entry(p).Property<uint>("xmin").CurrentValue;
            }
            else { Message = "⚠ Cette fiche a été supprimée sur un autre poste : rien n'a été enregistré."; return; }
        }
        Message = "✓ Fiche patient enregistrée.";
        RechargerListe();
        // Selecting the new instance fires OnSelectionChanged and reloads the pane from the saved
        // row.
        Selection = Patients.FirstOrDefault(p => p.Id == id);
    }

    private void GenererCertificat(string type)
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        // The day count is checked only for "arret"; for "medical" a failed parse leaves j at 0,
        // and Math.Max sends 1; a typed "0" is also sent as 1.
        if (!int.TryParse(CertJours, out var j) && type == "arret") { Message = "⚠ Nombre de jours d'arrêt invalide."; return; }
        try
        {
            var path = _pdf.GenererCertificat(DetailId, type, Math.Max(1, j), CertMotif);
            Message = "✓ Certificat généré (ouverture…).";
            // Shell execution opens the generated file in the system's default viewer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Message = "⚠ Erreur certificat : " + ex.Message; }
    }

    [RelayCommand]
    private void AjouterSoin()
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        if (SoinActe == null) { Message = "⚠ Choisissez l'acte réalisé."; return; }
        int? dent = null;
        // An unparseable or out-of-range tooth is stored as no tooth rather than rejected, unlike
        // AjouterParo.
        if (int.TryParse(SoinDent, out var d) && d >= 11 && d <= 48) dent = d;
        using (var c = _factory.CreateDbContext())
        {
            // The act's label text is copied into the care entry; no practitioner is set here.
            c.Soins.Add(new Soin
            {
                PatientId = DetailId,
                Libelle = SoinActe.Libelle,
                Dent = dent,
                Note = string.IsNullOrWhiteSpace(SoinNote) ? null : SoinNote.Trim(),
                Date = DateTime.Now
            });
            c.SaveChanges();
        }
        SoinDent = ""; SoinNote = "";
        Message = "✓ Soin enregistré.";
        ChargerDetail(DetailId);
    }

    [RelayCommand]
    private void AjouterParo()
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        if (!int.TryParse(ParoDent, out var dent) || dent < 11 || dent > 48)
        { Message = "⚠ Dent invalide (FDI 11–48)."; return; }
        // For example "3-2-3,4;3 2" splits into six parts; empty pieces from doubled separators
        // are dropped.
        var parts = (ParoProfondeurs ?? "").Split(new[] { ' ', '-', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        int[] vals = new int[6];
        // vals is filled by index during parsing; All stops at the first value that fails.
        if (parts.Length != 6 || !parts.Select((s, i) => int.TryParse(s, out vals[i])).All(ok => ok))
        { Message = "⚠ Saisissez 6 profondeurs en mm (ex. : 3 2 3 4 3 2)."; return; }
        using (var c = _factory.CreateDbContext())
        {
            c.MesuresParo.Add(new MesureParo
            {
                PatientId = DetailId, Dent = dent,
                P1 = vals[0], P2 = vals[1], P3 = vals[2], P4 = vals[3], P5 = vals[4], P6 = vals[5],
                Saignement = ParoSaignement,
                Date = DateTime.Today
            });
            c.SaveChanges();
        }
        ParoDent = ""; ParoProfondeurs = ""; ParoSaignement = false;
        Message = "✓ Sondage parodontal enregistré.";
        ChargerDetail(DetailId);
    }

    [RelayCommand]
    private void FeuilleSoins()
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        try
        { var path = _pdf.GenererFeuilleSoins(DetailId);
          Message = "✓ Feuille de soins générée (ouverture…).";
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Message = "⚠ Erreur : " + ex.Message; }
    }

    [RelayCommand]
    private void PlanifierRdv()
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        // The name shown comes from the edit fields, so it reflects unsaved changes in the form.
        var dt = OuvrirPlanification(_factory, DetailId, (EditPrenom + " " + EditNom).Trim());
        // A null result means the dialog was cancelled, so nothing is reloaded.
        if (dt == null) return;   // annulé

        Message = $"✓ Rendez-vous fixé au {dt:dddd d MMMM} à {dt:HH:mm}.";
        ChargerDetail(DetailId);
    }

    /// <summary>Ouvre la fenêtre de planification.</summary>
    internal static DateTime? OuvrirPlanification(IDbContextFactory<DalbeDorDbContext> factory, int patientId, string nomPatient)
    {
        var w = new PlanifierRdvWindow(factory, patientId, nomPatient, null)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // The chosen time is returned only when the dialog closes with true; cancelling or closing
        // the window returns null.
        return w.ShowDialog() == true ? w.RendezVousPris : null;
    }

    [RelayCommand] private void CertificatArret() => GenererCertificat("arret");
    [RelayCommand] private void CertificatMedical() => GenererCertificat("medical");

    [RelayCommand]
    private void ExporterFichePdf()
    {
        if (DetailId == 0) { Message = "⚠ Sélectionnez un patient."; return; }
        try
        {
            var path = _pdf.GenererFichePatient(DetailId);
            Message = "✓ Fiche PDF générée (ouverture…).";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Message = "⚠ Erreur PDF : " + ex.Message; }
    }

    /// <summary>
    /// Any state not listed, Saine included, falls back to the light neutral colour; Label below
    /// does the same with "Saine".
    /// </summary>
    private static string Couleur(EtatDentaire e) => e switch
    {
        EtatDentaire.Carie => "#EB5757", EtatDentaire.Soin => "#44557E", EtatDentaire.Couronne => "#F2C94C",
        EtatDentaire.Absente => "#BDBDBD", EtatDentaire.Implant => "#1FA971", _ => "#ECF0F1"
    };
    private static string Label(EtatDentaire e) => e switch
    {
        EtatDentaire.Carie => "Carie", EtatDentaire.Soin => "Plombage", EtatDentaire.Couronne => "Couronne",
        EtatDentaire.Absente => "Absente", EtatDentaire.Implant => "Implant", _ => "Saine"
    };

    /// <summary>
    /// Any status not listed, including a newly planned one, shows as "Planifié".
    /// </summary>
    private static string StatutLabel(StatutRendezVous s) => s switch
    {
        StatutRendezVous.Confirme => "Confirmé",
        StatutRendezVous.Honore => "Honoré",
        StatutRendezVous.Absent => "Absent",
        StatutRendezVous.Annule => "Annulé",
        _ => "Planifié"
    };
}
