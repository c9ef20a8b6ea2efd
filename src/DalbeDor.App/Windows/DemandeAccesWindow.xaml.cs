/*
 * Walks a secondary workstation through LAN pairing with a main PC. It finds main PCs by an
 * automatic scan or from a typed address or name, lets the user pick one, sends a name and role
 * request, then polls every three seconds until the request is granted, refused or unknown.
 * Rechercher, Envoyer_Click and Verifier all go through Envoyer, which runs the blocking
 * ClientAppairage call on a worker thread and turns any failure into null. On a grant, Recevoir
 * saves the received config, exposes it through Acces, and Continuer_Click closes with a true
 * result only when Acces was set.
 */
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using DalbeDor.Commun;

namespace DalbeDor.App;

/// <summary>
/// Premier démarrage sur un poste secondaire (appairage LAN).
/// L'employé choisit parmi les PC principaux trouvés sur son réseau, saisit son nom
/// et le rôle souhaité ; le poste attend alors la validation du gérant sur le PC
/// principal, puis enregistre les accès reçus.
/// </summary>
public partial class DemandeAccesWindow : Window
{
    /// <summary>Accès obtenus (null = fenêtre fermée sans appairage).</summary>
    public ConfigServeur? Acces { get; private set; }

    /// <summary>Interrogation périodique du PC principal pendant l'attente.</summary>
    private readonly DispatcherTimer _veille = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Holds the cabinet chosen by ChoisirCabinet and the verification code shown by Attendre.
    /// Every request goes through it, so a cabinet must be chosen before Etat or Demander is
    /// called.
    /// </summary>
    private readonly ClientAppairage _client = new();
    /// <summary>
    /// Kept in the same order as the combo box items, so CboCabinet.SelectedIndex indexes straight
    /// into this list.
    /// </summary>
    private List<AnnonceCabinet> _trouves = new();
    /// <summary>
    /// Stops Verifier from overlapping with itself. A timer tick can fire while a previous awaited
    /// request is still running, and Verifier is also called directly.
    /// </summary>
    private bool _verificationEnCours;
    /// <summary>
    /// Cycles 0 to 3 to animate the trailing dots of the waiting message.
    /// </summary>
    private int _points;

    public DemandeAccesWindow()
    {
        InitializeComponent();
        _veille.Tick += async (_, _) => await Verifier();
    }

    private async void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        Activate();
        // A null target list means an automatic network scan rather than querying a given address.
        await Rechercher(null);
    }

    private void Etape(FrameworkElement visible)
    {
        // Exactly one step panel is visible at a time. PanAdresse is not in this list, so once
        // revealed it stays visible across steps.
        foreach (var panneau in new FrameworkElement[] { PanRecherche, PanDemande, PanAttente, PanAccorde, PanRefuse })
            panneau.Visibility = panneau == visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Balayage du réseau — ou interrogation directe d'une adresse saisie à la main.</summary>
    private async Task Rechercher(IPAddress[]? cibles)
    {
        Etape(PanRecherche);
        BtnChercher.IsEnabled = false;
        TxtRecherche.Text = cibles == null ? "Recherche du PC principal du cabinet…" : "Interrogation du PC principal…";

        // The search runs on a worker thread so the window stays responsive. The button is
        // disabled meanwhile to prevent a second concurrent search.
        var trouves = await Task.Run(() => ClientAppairage.Chercher(cibles, 3));
        BtnChercher.IsEnabled = true;

        if (trouves.Count == 0)
        {
            TxtRecherche.Text = cibles == null
                ? "⚠ Aucun PC principal n'a répondu automatiquement sur ce réseau."
                : "⚠ Pas de réponse à cette adresse. Vérifiez qu'elle est exacte et que le PC principal est allumé.";
            // Manual address entry is only offered once nothing has answered.
            PanAdresse.Visibility = Visibility.Visible;
            TxtAdresse.Focus();
            return;
        }

        _trouves = trouves;
        CboCabinet.ItemsSource = trouves
            .Select(a => $"« {a.NomCabinet} » — PC principal « {a.Pc} » ({a.Ip})")
            .ToList();
        // The explicit ChoisirCabinet(0) call below ensures _client.Cabinet is set before the
        // state query, whether or not the combo box is shown.
        CboCabinet.SelectedIndex = 0;
        CboCabinet.Visibility = trouves.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ChoisirCabinet(0);

        // Déjà accordé lors d'un essai précédent ? On récupère les accès sans redemander.
        var etat = await Envoyer(() => _client.Etat(), silencieux: true);
        // Handles a retry after an earlier grant. The access is fetched directly instead of
        // sending a new request.
        if (etat?.Etat == "accordee")
        {
            Attendre();
            await Verifier();
            return;
        }

        Etape(PanDemande);
        TxtNom.Focus();
    }

    private async void Chercher_Click(object sender, RoutedEventArgs e)
    {
        var saisie = TxtAdresse.Text.Trim();
        if (saisie.Length == 0) return;

        IPAddress[] cibles;
        // A literal IP is used as is. Anything else is treated as a PC name and resolved through
        // DNS.
        if (IPAddress.TryParse(saisie, out var ip))
        {
            cibles = new[] { ip };
        }
        else
        {
            // Nom de PC : on le résout et on garde les adresses IPv4.
            try
            {
                cibles = (await Dns.GetHostAddressesAsync(saisie))
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
            }
            catch
            {
                // A failed resolution is handled the same way as a name with no IPv4 address.
                cibles = Array.Empty<IPAddress>();
            }
            if (cibles.Length == 0)
            {
                TxtRecherche.Text = "⚠ Nom de PC introuvable sur le réseau. Saisissez plutôt son adresse (ex. 192.168.1.10).";
                return;
            }
        }
        await Rechercher(cibles);
    }

    private async void Envoyer_Click(object sender, RoutedEventArgs e)
    {
        var nom = TxtNom.Text.Trim();
        // The length is checked after trimming, so "  Al " becomes "Al" and is rejected.
        if (nom.Length < 3)
        {
            TxtMessage.Text = "⚠ Indiquez votre nom (3 caractères minimum).";
            TxtNom.Focus();
            return;
        }
        // Index 1 maps to Assistante and 2 to Gerant. Any other index, including -1 when nothing
        // is selected, falls back to Praticien.
        var role = CboRole.SelectedIndex switch
        {
            1 => DalbeDor.Domain.Enums.RoleUtilisateur.Assistante,
            2 => DalbeDor.Domain.Enums.RoleUtilisateur.Gerant,
            _ => DalbeDor.Domain.Enums.RoleUtilisateur.Praticien
        };

        BtnEnvoyer.IsEnabled = false;
        var rep = await Envoyer(() => _client.Demander(nom, (int)role));
        BtnEnvoyer.IsEnabled = true;
        // A null reply means the exchange failed, and Envoyer has already shown why in TxtMessage.
        if (rep == null) return;

        // Any state other than attente, accordee or refusee leaves the user on the form with the
        // motive shown.
        if (rep.Etat == "attente") Attendre();
        else if (rep.Etat == "accordee")
        {
            Attendre();
            await Verifier();
        }
        else if (rep.Etat == "refusee") Refus(rep.Motif);
        else TxtMessage.Text = "⚠ " + (rep.Motif ?? "Le PC principal a refusé la demande.");
    }

    private void Attendre()
    {
        var code = _client.CodeVerification;
        // Splits the code after its third character for readability, for example "482913" is shown
        // as "482 913".
        TxtCode.Text = code != null ? code[..3] + " " + code[3..] : "";
        Etape(PanAttente);
        _veille.Start();
    }

    private void ChoisirCabinet(int index)
    {
        // Out-of-range indexes, such as -1 while the selection is cleared, are ignored, so
        // _client.Cabinet keeps the previous choice.
        if (index < 0 || index >= _trouves.Count) return;
        _client.Cabinet = _trouves[index];
        TxtCabinet.Text = $"Cabinet trouvé : « {_trouves[index].NomCabinet} » — PC principal « {_trouves[index].Pc} » ({_trouves[index].Ip})."
            + (_trouves.Count > 1 ? $"\n{_trouves.Count} cabinets ont répondu : choisissez le vôtre ci-dessous." : "");
    }

    private void Cabinet_Change(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ChoisirCabinet(CboCabinet.SelectedIndex);

    private void AutreAdresse_Click(object sender, RoutedEventArgs e)
    {
        // Polling is stopped so that no tick switches panels while the user is typing an address.
        _veille.Stop();
        Etape(PanRecherche);
        TxtRecherche.Text = "Saisissez l'adresse du PC principal de votre cabinet.";
        PanAdresse.Visibility = Visibility.Visible;
        TxtAdresse.Focus();
    }

    /// <summary>Interroge le PC principal tant que la demande est en attente, puis reçoit les accès.</summary>
    private async Task Verifier()
    {
        if (_verificationEnCours) return;
        _verificationEnCours = true;
        try
        {
            // Starting from 0, successive calls show one, two, three and then zero dots.
            _points = (_points + 1) % 4;
            TxtAttente.Text = "En attente de la réponse du gérant" + new string('.', _points);

            var rep = await Envoyer(() => _client.Etat(), silencieux: true);
            // Failures are silent here: the panel stays as it is and the next tick retries.
            if (rep == null) return;

            switch (rep.Etat)
            {
                case "accordee":
                    _veille.Stop();
                    await Recevoir(rep);
                    break;
                case "refusee":
                    _veille.Stop();
                    Refus(rep.Motif);
                    break;
                // The main PC no longer knows the request, so the user goes back to the form to
                // send it again.
                case "inconnue":
                    _veille.Stop();
                    Etape(PanDemande);
                    TxtMessage.Text = "⚠ " + rep.Motif;
                    break;
                // The timer keeps running, so polling continues after showing the error.
                case "erreur":
                    TxtAttente.Text = "⚠ " + rep.Motif;
                    break;
            }
        }
        finally { _verificationEnCours = false; }
    }

    private async Task Recevoir(ReponseServeur reponse)
    {
        try
        {
            // If decoding throws, nothing is saved and Acces stays null.
            var (config, identifiant, pin) = _client.Recevoir(reponse);
            // Saving comes before assigning Acces, so Acces is set only once the file write
            // succeeded.
            config.Enregistrer(Chemins.ConfigPoste);
            Acces = config;

            // Accusé de réception envoyé au PC principal.
            await Envoyer(() => _client.Confirmer(), silencieux: true);

            TxtIdentifiant.Text = identifiant;
            // An empty PIN means the user keeps their usual one, so a hint is shown instead.
            TxtPin.Text = string.IsNullOrEmpty(pin) ? "votre code PIN habituel" : pin;
            Etape(PanAccorde);
        }
        catch (UnauthorizedAccessException)
        {
            // Caught from the config write when this workstation lacks rights on the data folder.
            Refus("Droits insuffisants sur le dossier C:\\ProgramData\\DalbeDor de ce poste. "
                + "Demandez à la personne qui a installé DalbeDor de le réinstaller sur ce poste (choix « Autre poste du cabinet »).");
        }
        catch (Exception ex)
        {
            // Jamais d'exception nue : on dit ce qui se passe et on propose de recommencer.
            Refus("Les accès reçus n'ont pas pu être ouverts sur ce poste. Fermez cette fenêtre et refaites la demande."
                  + (ex is System.Security.Cryptography.CryptographicException ? "" : $" ({ex.GetType().Name})"));
        }
    }

    private void Refus(string? motif)
    {
        // A blank motive is replaced by a default refusal text.
        TxtMotif.Text = string.IsNullOrWhiteSpace(motif) ? "Le gérant n'a pas accordé l'accès à ce poste." : motif;
        Etape(PanRefuse);
    }

    /// <param name="silencieux">La veille automatique ignore les pannes passagères.</param>
    private async Task<ReponseServeur?> Envoyer(Func<ReponseServeur> requete, bool silencieux = false)
    {
        try
        {
            // The blocking request runs on a worker thread. The await resumes on the UI thread,
            // which is what allows TxtMessage to be updated in the catch.
            return await Task.Run(requete);
        }
        catch (Exception ex)
        {
            // Cancellation, timeout and socket errors get the "not responding" text, and all other
            // errors get a generic one. Silent callers only see null.
            if (!silencieux)
                TxtMessage.Text = ex is OperationCanceledException or TimeoutException or System.Net.Sockets.SocketException
                    ? "⚠ Le PC principal ne répond pas. Vérifiez qu'il est allumé et sur le même réseau, puis réessayez."
                    : "⚠ Échange impossible avec le PC principal. Réessayez dans un instant.";
            return null;
        }
    }

    private void Recommencer_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the request form without restarting polling; the next Envoyer_Click restarts
        // it through Attendre.
        TxtMessage.Text = "";
        Etape(PanDemande);
        TxtNom.Focus();
    }

    private void Continuer_Click(object sender, RoutedEventArgs e)
    {
        _veille.Stop();
        // Setting DialogResult closes the modal window, and it is true only when access was
        // received and saved.
        DialogResult = Acces != null;
    }

    private void Quitter_Click(object sender, RoutedEventArgs e)
    {
        _veille.Stop();
        // Closes the window without pairing, leaving Acces null unless access had already been
        // saved.
        DialogResult = false;
    }
}
