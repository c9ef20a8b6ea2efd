/*
 * Prescription line tied by OrdonnanceId; its posology and duration may be null.
 */
namespace DalbeDor.Domain.Entities;

public class LigneOrdonnance
{
    public int Id { get; set; }
    public int OrdonnanceId { get; set; }
    public string Medicament { get; set; } = "";
    public string? Posologie { get; set; }
    public string? Duree { get; set; }
}
