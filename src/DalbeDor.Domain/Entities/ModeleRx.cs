/*
 * Prescription template: a medicament with an optional posology and duration.
 */
namespace DalbeDor.Domain.Entities;

public class ModeleRx
{
    public int Id { get; set; }
    public string Medicament { get; set; } = "";
    public string? Posologie { get; set; }
    public string? Duree { get; set; }
}
