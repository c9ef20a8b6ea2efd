/*
 * Drives licence activation by showing the current trial or activation state, accepting a typed
 * code, and sending an online activation request to the DalbeDor site. A pending request is stored
 * through SiteService, so reopening the window resumes it. A 20-second DispatcherTimer polls that
 * request's status, and a code it receives goes through the same ActiverAsync path as a typed one.
 * The _activationEnCours flag keeps polling and manual activation from overlapping, and a
 * successful activation sets DialogResult to true.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

/// <summary>
/// Fenêtre d'activation de licence (essai, puis activation par code).
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseService _lic;
    /// <summary>
    /// True while ActiverAsync runs; it rejects a second activation, and it makes the polling step
    /// stop the timer.
    /// </summary>
    private bool _activationEnCours;

    public LicenseWindow(LicenseService lic)
    {
        InitializeComponent();
        _lic = lic;
        // Shows the cabinet's main-PC identifier when one is known and otherwise this machine's
        // id; the same choice is sent with online requests.
        TxtMachine.Text = lic.PiloteDuCabinet ?? lic.MachineId;
        TxtPilote.Text = lic.NomPilote == null ? "" :
            $"PC principal : « {lic.NomPilote} »" + (lic.Mode == ModeLicence.PcPrincipal || lic.PiloteDuCabinet == lic.MachineId ? " (ce PC)." : ".");

        switch (lic.Etat)
        {
            case EtatLicence.Activee:
                var postes = lic.PostesAutorises == 0 ? "postes illimités" : $"{lic.PostesAutorises} poste(s)";
                TxtEtat.Text = $"✓ Licence active — {postes}" +
                               (lic.Expiration.HasValue ? $", jusqu'au {lic.Expiration.Value.ToLocalTime():dd/MM/yyyy}." : ", sans limite de durée.") +
                               " Saisissez ci-dessous un nouveau code pour ajouter des postes ou prolonger.";
                BtnEssai.Content = "Fermer";
                break;
            case EtatLicence.Essai:
                TxtEtat.Text = $"⏳ Version d'essai — {lic.JoursRestants} jour(s) restant(s).";
                BtnEssai.Content = $"Continuer l'essai ({lic.JoursRestants} j)";
                break;
            default:
                TxtEtat.Text = "🔒 " + (lic.MotifRefusReseau
                    ?? "Période d'essai terminée. Un code d'activation est nécessaire pour continuer.");
                BtnEssai.Visibility = Visibility.Collapsed;
                break;
        }

        TxtCabinet.Text = App.Services?.GetService<ParametresService>()?.Courant.NomCabinet ?? "";

        // Seat choices start at the current licence size, but never below 3, and cover eight
        // values: 5 authorised seats give 5 to 12 postes, and 0 gives 3 to 10.
        var plancher = Math.Max(3, lic.PostesAutorises);
        CboPostes.ItemsSource = Enumerable.Range(plancher, 8).Select(n => $"{n} postes").ToList();
        CboPostes.SelectedIndex = 0;

        // Each tick polls the stored request, and the timer is stopped when the window closes so
        // it no longer fires.
        _suivi.Tick += async (_, _) => await SuivreDemandeAsync();
        Closed += (_, _) => _suivi.Stop();

        // Une demande faite puis fermée reprend là où elle s'était arrêtée.
        var demande = SiteService.LireDemande();
        if (demande != null)
        {
            AfficherDemande(demande, "");
            // Checking once on load avoids waiting a full interval for the first status.
            Loaded += async (_, _) => await SuivreDemandeAsync();
            _suivi.Start();
        }
    }

    private readonly DispatcherTimer _suivi = new() { Interval = TimeSpan.FromSeconds(20) };

    private void Copier_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(TxtMachine.Text);
        TxtMessage.Text = "Identifiant copié — envoyez-le au vendeur pour recevoir votre code.";
    }

    private async void Activer_Click(object sender, RoutedEventArgs e) => await ActiverAsync(TxtCode.Text);

    private async Task<bool> ActiverAsync(string code)
    {
        // Guards against re-entry, for example from a double click or from a polled code arriving
        // during a manual activation, by returning false without calling the service.
        if (_activationEnCours) return false;
        _activationEnCours = true;
        IsEnabled = false;
        TxtMessage.Text = "Vérification par le PC principal…";
        try
        {
            // Sur un poste client l'activation passe par le réseau du cabinet : ce sont des
            // entrées-sorties, pas du calcul — le dispatcher reste libre le temps que ça dure.
            bool ok = await Task.Run(() => _lic.Activer(code));
            if (ok)
            {
                // Forgets the stored request so that a later opening does not resume polling a
                // request that is already fulfilled.
                SiteService.GarderDemande(null);
                var postes = _lic.PostesAutorises == 0 ? "illimités" : _lic.PostesAutorises.ToString();
                MessageBox.Show(this,
                    $"Licence du cabinet activée ({postes} poste(s)).\n" +
                    $"Tous les postes du cabinet sont activés en même temps.",
                    "DalbeDor", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                return true;
            }
            TxtMessage.Text = "⚠ " + (_lic.MotifRefusReseau ?? "Code refusé.");
            return false;
        }
        finally
        {
            // Runs after success, refusal or an exception, so the window is re-enabled and the
            // guard is released every time.
            IsEnabled = true;
            _activationEnCours = false;
        }
    }

    private async void DemanderEnLigne_Click(object sender, RoutedEventArgs e)
    {
        var cabinet = TxtCabinet.Text.Trim();
        var telephone = TxtTelephone.Text.Trim();
        if (cabinet.Length < 2) { TxtEnLigne.Text = "⚠ Indiquez le nom du cabinet."; return; }
        // The phone must be 6 to 30 characters made only of digits, spaces, plus signs,
        // parentheses, dots and hyphens; both checks return before any network call.
        if (!System.Text.RegularExpressions.Regex.IsMatch(telephone, @"^[0-9 +().\-]{6,30}$"))
        { TxtEnLigne.Text = "⚠ Indiquez un numéro de téléphone valide."; return; }

        // Items have the form "N postes", so the text before the first space is the count; for
        // example, "7 postes" gives 7.
        int postes = int.Parse(((string)CboPostes.SelectedItem).Split(' ')[0]);
        BtnDemander.IsEnabled = false;
        TxtEnLigne.Text = "Envoi de la demande…";
        try
        {
            var resp = await SiteService.DemanderActivationAsync(
                _lic.PiloteDuCabinet ?? _lic.MachineId,   // une demande par cabinet, même depuis un poste client
                cabinetId: null,
                cabinet: cabinet,
                telephone: telephone,
                email: null,
                postes: postes);
            var en_cours = new SiteService.DemandeEnCours(resp.Id, resp.Jeton, resp.Postes, resp.Montant, resp.Paiement);
            // Saving the response lets the constructor resume this request on a later opening of
            // the window.
            SiteService.GarderDemande(en_cours);
            AfficherDemande(en_cours, "");
            _suivi.Start();
        }
        catch (Exception ex)
        {
            // The button is re-enabled only on failure; on success the form is hidden and polling
            // takes over.
            BtnDemander.IsEnabled = true;
            TxtEnLigne.Text = "⚠ La demande n'a pas pu être envoyée : " + Raison(ex) + " Vous pouvez aussi copier l'identifiant ci-dessus et l'envoyer au vendeur.";
        }
    }

    /// <summary>
    /// Hides the request form and shows the number, seats, amount with digit grouping and payment
    /// text, plus an extra line when complement is not empty.
    /// </summary>
    private void AfficherDemande(SiteService.DemandeEnCours d, string complement)
    {
        PanDemandeEnLigne.Visibility = Visibility.Collapsed;
        TxtEnLigne.Text =
            $"✓ Demande n° {d.Id} envoyée : {d.Postes} postes, {d.Montant:N0} DA.\n" +
            $"{d.Paiement}\n" +
            "Dès réception du paiement, le code arrive ici tout seul et le cabinet est activé." +
            (complement.Length > 0 ? "\n" + complement : "");
    }

    private async Task SuivreDemandeAsync()
    {
        var en_cours = SiteService.LireDemande();
        // Stops the timer once no request is stored, as after success or cancellation, and also
        // while an activation is already running.
        if (en_cours == null || _activationEnCours) { _suivi.Stop(); return; }
        try
        {
            var etat = await SiteService.EtatAsync(en_cours.Id, en_cours.Jeton);
            if (!string.IsNullOrEmpty(etat.Code))
            {
                // The timer stops before the await so that no tick can start another activation
                // meanwhile.
                _suivi.Stop();
                TxtCode.Text = etat.Code;
                AfficherDemande(en_cours, "Code reçu : activation en cours…");
                if (!await ActiverAsync(etat.Code))
                    _suivi.Start();   // activation refusée : on réessaiera
            }
            else if (etat.Statut == "annulee")
            {
                _suivi.Stop();
                SiteService.GarderDemande(null);
                PanDemandeEnLigne.Visibility = Visibility.Visible;
                BtnDemander.IsEnabled = true;
                TxtEnLigne.Text = $"La demande n° {en_cours.Id} a été annulée par le vendeur. Vous pouvez en envoyer une nouvelle.";
            }
            else
            {
                // Any other status refreshes the text and keeps the timer running, and "payee"
                // adds a note that the code is being prepared.
                AfficherDemande(en_cours, etat.Statut == "payee"
                    ? "Paiement reçu : le code est en préparation."
                    : "");
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("inconnue"))
        {
            _suivi.Stop();
            SiteService.GarderDemande(null);
            PanDemandeEnLigne.Visibility = Visibility.Visible;
            BtnDemander.IsEnabled = true;
            TxtEnLigne.Text = "Cette demande n'existe plus sur le site : envoyez-en une nouvelle.";
        }
        catch
        {
            // Any other failure leaves the stored request and the running timer in place, so the
            // next tick retries.
            AfficherDemande(en_cours, "Site DalbeDor injoignable pour l'instant : nouvel essai automatique.");
        }
    }

    private static string Raison(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException
            ? "pas de connexion à Internet, ou site injoignable."
            : ex.Message;

    /// <summary>
    /// The constructor relabels this button "Fermer" when the licence is active; in both cases it
    /// closes with a true result.
    /// </summary>
    private void Essai_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Quitter_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
