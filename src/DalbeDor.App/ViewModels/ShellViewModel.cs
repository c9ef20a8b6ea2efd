/*
 * Switches the main window between application sections. The constructor receives one instance of
 * each section view model, which it keeps for the window's lifetime. Each Show command follows the
 * same steps: reload the section, make it CurrentViewModel, then set Titre and OngletActif. The
 * Voit flags ask the session whether the user's role may see each tab, and navigation requests
 * raised by other views pass through the same checks. The constructor ends on the dashboard, and
 * Deconnexion restarts the process before shutting this one down.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;

namespace DalbeDor.App.ViewModels;

/// <summary>ViewModel de la fenêtre principale — navigue entre les vues.</summary>
public partial class ShellViewModel : ObservableObject
{
    private readonly DashboardViewModel _dashboard;
    private readonly AgendaViewModel _agenda;
    private readonly PatientsViewModel _patients;
    private readonly DevisViewModel _devis;
    private readonly OrdonnancesViewModel _ordonnances;
    private readonly StockViewModel _stock;
    private readonly CaisseViewModel _caisse;
    private readonly LaboViewModel _labo;
    private readonly StatsViewModel _stats;
    private readonly ListeAttenteViewModel _listeAttente;
    private readonly ParametresViewModel _parametres;
    private readonly SessionService _session;

    /// <summary>
    /// Initialised with null!, but the constructor's ShowDashboard call assigns it before
    /// construction finishes.
    /// </summary>
    [ObservableProperty] private ObservableObject currentViewModel = null!;
    [ObservableProperty] private string titre = "Tableau de bord";
    /// <summary>
    /// The key strings set here match the keys that Ouvrir accepts and that Peut is asked about.
    /// The one exception is "dashboard", which has no permission flag.
    /// </summary>
    [ObservableProperty] private string ongletActif = "dashboard";

    // Bandeau : qui est connecté.
    public string UtilisateurNom => _session.NomUtilisateur;
    public string UtilisateurRole => _session.RoleLibelle;

    // Onglets — visibles ou non, selon le rôle.
    public bool VoitAgenda => _session.Peut("agenda");
    public bool VoitPatients => _session.Peut("patients");
    public bool VoitDevis => _session.Peut("devis");
    public bool VoitOrdonnances => _session.Peut("ordonnances");
    public bool VoitStock => _session.Peut("stock");
    public bool VoitLabo => _session.Peut("labo");
    public bool VoitCaisse => _session.Peut("caisse");
    public bool VoitStatistiques => _session.Peut("statistiques");
    public bool VoitDemandes => _session.Peut("demandes");
    public bool VoitParametres => _session.Peut("parametres");

    public ShellViewModel(
        DashboardViewModel dashboard,
        AgendaViewModel agenda,
        PatientsViewModel patients,
        DevisViewModel devis,
        OrdonnancesViewModel ordonnances,
        StockViewModel stock,
        CaisseViewModel caisse,
        LaboViewModel labo,
        StatsViewModel stats,
        ListeAttenteViewModel listeAttente,
        ParametresViewModel parametres,
        SessionService session,
        NavigationService? navigation = null)
    {
        _dashboard = dashboard;
        _agenda = agenda;
        _patients = patients;
        _devis = devis;
        _ordonnances = ordonnances;
        _stock = stock;
        _caisse = caisse;
        _labo = labo;
        _stats = stats;
        _listeAttente = listeAttente;
        _parametres = parametres;
        _session = session;

        // Les vues peuvent demander à ouvrir un onglet ou la fiche d'un patient.
        if (navigation is not null)
        {
            navigation.OngletDemande += Ouvrir;
            navigation.FichePatientDemandee += OuvrirFichePatient;
        }

        // Besides setting the view, this also calls _dashboard.Load(), so building the shell loads
        // dashboard data.
        ShowDashboard();
    }

    /// <summary>Ouvre la fiche d'un patient dans l'onglet Patients.</summary>
    private void OuvrirFichePatient(int patientId)
    {
        // Without the patients permission, the request is dropped with no tab change and no
        // message.
        if (!VoitPatients) return;
        // This reloads the patient list and makes it current before the record is opened, so the
        // reload cannot run after the opening.
        ShowPatients();
        _patients.OuvrirFiche(patientId);
    }

    private void Ouvrir(string onglet)
    {
        // A case runs only when the name matches and the role allows it. An unknown name, a denied
        // tab or "dashboard" (which has no case) leaves the current view unchanged.
        switch (onglet)
        {
            case "agenda" when VoitAgenda: ShowAgenda(); break;
            case "patients" when VoitPatients: ShowPatients(); break;
            case "devis" when VoitDevis: ShowDevis(); break;
            case "ordonnances" when VoitOrdonnances: ShowOrdonnances(); break;
            case "stock" when VoitStock: ShowStock(); break;
            case "caisse" when VoitCaisse: ShowCaisse(); break;
            case "statistiques" when VoitStatistiques: ShowStats(); break;
            case "labo" when VoitLabo: ShowLabo(); break;
            case "demandes" when VoitDemandes: ShowDemandes(); break;
            case "parametres" when VoitParametres: ShowParametres(); break;
        }
    }

    /// <summary>
    /// Change d'utilisateur : on relance l'appli, qui présentera l'écran de connexion, puis on ferme celle-ci.
    /// </summary>
    [RelayCommand]
    private void Deconnexion()
    {
        // Starts a new copy of the current executable. Any launch failure is swallowed so that
        // Shutdown still runs. If ProcessPath is null, the app closes without restarting.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe != null) Process.Start(exe);
        }
        catch { /* on ferme quand même */ }

        Application.Current.Shutdown();
    }

    [RelayCommand]
    private void ShowDashboard()
    {
        // Load runs on every visit, even when the tab is reselected, so the section is refreshed
        // before it is shown.
        _dashboard.Load();
        CurrentViewModel = _dashboard;
        Titre = "Tableau de bord";
        OngletActif = "dashboard";
    }

    [RelayCommand]
    private void ShowAgenda()
    {
        _agenda.Load();
        CurrentViewModel = _agenda;
        Titre = "Agenda du jour";
        OngletActif = "agenda";
    }

    [RelayCommand]
    private void ShowPatients()
    {
        _patients.Load();
        CurrentViewModel = _patients;
        Titre = "Patients";
        OngletActif = "patients";
    }

    [RelayCommand]
    private void ShowDevis()
    {
        _devis.Load();
        CurrentViewModel = _devis;
        Titre = "Devis";
        OngletActif = "devis";
    }

    [RelayCommand]
    private void ShowOrdonnances()
    {
        _ordonnances.Load();
        CurrentViewModel = _ordonnances;
        Titre = "Ordonnances";
        OngletActif = "ordonnances";
    }

    [RelayCommand]
    private void ShowLabo()
    {
        _labo.Load();
        CurrentViewModel = _labo;
        Titre = "Laboratoire — prothèses";
        OngletActif = "labo";
    }

    [RelayCommand]
    private void ShowStats()
    {
        // The key is "statistiques", not "stats", so it matches the Ouvrir case and the Peut
        // permission name.
        _stats.Load();
        CurrentViewModel = _stats;
        Titre = "Statistiques";
        OngletActif = "statistiques";
    }

    [RelayCommand]
    private void ShowCaisse()
    {
        _caisse.Load();
        CurrentViewModel = _caisse;
        Titre = "Journal de caisse";
        OngletActif = "caisse";
    }

    [RelayCommand]
    private void ShowStock()
    {
        _stock.Load();
        CurrentViewModel = _stock;
        Titre = "Stock & consommables";
        OngletActif = "stock";
    }

    [RelayCommand]
    private void ShowDemandes()
    {
        // The "demandes" tab is backed by the waiting-list view model rather than a view model of
        // its own name.
        _listeAttente.Load();
        CurrentViewModel = _listeAttente;
        Titre = "Demandes de rendez-vous";
        OngletActif = "demandes";
    }

    [RelayCommand]
    private void ShowParametres()
    {
        // Like the other tabs, it is reachable through Ouvrir only when VoitParametres is true.
        _parametres.Load();
        CurrentViewModel = _parametres;
        Titre = "Paramètres";
        OngletActif = "parametres";
    }
}
