/*
 * Appointment request kept apart from RendezVous, with an optional wished date; Traitee marks
 * whether it has been handled.
 */
namespace DalbeDor.Domain.Entities;

public class DemandeRdv
{
    public int Id { get; set; }
    public string NomPatient { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string? Motif { get; set; }
    public DateTime? DateSouhaitee { get; set; }
    public DateTime DateDemande { get; set; }
    public bool Traitee { get; set; }
}
