/*
 * Prescription for a patient, with an optional practitioner. Its lines are joined through
 * OrdonnanceId and are deleted with it by default.
 */
namespace DalbeDor.Domain.Entities;

public class Ordonnance
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public int? PraticienId { get; set; }
    public Praticien? Praticien { get; set; }
    public DateTime Date { get; set; }
    public ICollection<LigneOrdonnance> Lignes { get; set; } = new List<LigneOrdonnance>();
}
