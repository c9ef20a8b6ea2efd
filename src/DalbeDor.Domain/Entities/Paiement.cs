/*
 * Payment by a patient. A null DevisId means it is tied to no quote, so it counts only in revenue
 * totals.
 */
namespace DalbeDor.Domain.Entities;

public class Paiement
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public int? DevisId { get; set; }
    public decimal Montant { get; set; }
    public string? Moyen { get; set; }
    public DateTime Date { get; set; }
}
