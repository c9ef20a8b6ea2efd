namespace DalbeDor.App.Services;

/// <summary>
/// Relais de navigation : le tableau de bord demande un onglet ou une fiche patient,
/// la coquille (ShellViewModel) l'affiche. Une seule instance pour toute l'application.
/// </summary>
public class NavigationService
{
    public event Action<string>? OngletDemande;
    public event Action<int>? FichePatientDemandee;

    /// <summary>
    /// With no subscriber, the request is dropped without error.
    /// </summary>
    public void Ouvrir(string onglet) => OngletDemande?.Invoke(onglet);

    public void OuvrirPatient(int id) => FichePatientDemandee?.Invoke(id);
}
