namespace DalbeDor.Commun;

/// <summary>Issue d'une tentative de connexion à la base du PC principal.</summary>
public enum IssueConnexion
{
    Ok,
    Injoignable,
    CertificatInattendu,
    Occupe,
    AccesRefuse,
}
