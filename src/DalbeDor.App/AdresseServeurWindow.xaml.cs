using System.Windows;

namespace DalbeDor.App;

/// <summary>
/// Fenêtre de saisie de l'adresse du poste serveur. Affiche le motif et
/// l'adresse actuelle. L'utilisateur soumet l'hôte, valide "Réessayer"
/// (nouvelle détection) ou ferme.
/// </summary>
public partial class AdresseServeurWindow : Window
{
    public enum Choix { Quitter, Reessayer, Adresse }

    /// <summary>
    /// Closing the window without a button leaves this default, Quitter.
    /// </summary>
    public Choix Resultat { get; private set; } = Choix.Quitter;

    /// <summary>Hôte saisi par l'utilisateur (renseigné quand Resultat == Adresse).</summary>
    public string Adresse => TxtAdresse.Text.Trim();

    public AdresseServeurWindow(string motif, string adresseActuelle)
    {
        InitializeComponent();
        TxtMotif.Text = motif;
        TxtAdresse.Text = adresseActuelle;
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        // On active la fenêtre puis on transfère le focus clavier sur le
        // champ, texte entièrement sélectionné.
        Activate();
        TxtAdresse.Focus();
        TxtAdresse.SelectAll();
    }

    private void Quitter_Click(object sender, RoutedEventArgs e)
    {
        Resultat = Choix.Quitter;
        DialogResult = false;
    }

    private void Reessayer_Click(object sender, RoutedEventArgs e)
    {
        Resultat = Choix.Reessayer;
        // ShowDialog returns true for both Reessayer and Adresse, so callers must read Resultat to
        // tell them apart.
        DialogResult = true;
    }

    private void Adresse_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only entry is ignored and the dialog stays open, so Resultat is
        // Adresse only with a non-empty host.
        if (Adresse.Length == 0)
            return;
        Resultat = Choix.Adresse;
        DialogResult = true;
    }
}
