/*
 * Treatment given to a patient, with an optional practitioner and tooth. It has no Patient
 * navigation, so the DbContext declares the link through PatientId.
 */
namespace DalbeDor.Domain.Entities;

public class Soin
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public int? PraticienId { get; set; }
    public Praticien? Praticien { get; set; }
    public string Libelle { get; set; } = "";
    /// <summary>Dent en numérotation FDI (11 à 48).</summary>
    public int? Dent { get; set; }
    public string? Note { get; set; }
    public DateTime Date { get; set; }
}
