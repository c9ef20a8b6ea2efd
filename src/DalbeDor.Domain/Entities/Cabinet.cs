namespace DalbeDor.Domain.Entities;

/// <summary>
/// The practice's identity and contact details. String fields default to empty rather than null.
/// </summary>
public class Cabinet
{
    public int Id { get; set; }
    public string NomCabinet { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Praticien { get; set; } = "";
    /// <summary>PC principal : nom et adresse sur le réseau local.</summary>
    public string NomPc { get; set; } = "";
    public string? AdresseIp { get; set; }
    /// <summary>« demo » tant que le cabinet n'a pas repris de données.</summary>
    public string? Origine { get; set; }
    /// <summary>Licence du cabinet signée par le PC principal ; seul le serveur l'écrit.</summary>
    public string? LicenceSignee { get; set; }
}
