/*
 * Appointment for a patient with a required practitioner (PraticienId is not nullable), a start
 * and end time, and a status from StatutRendezVous.
 */
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class RendezVous
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public int PraticienId { get; set; }
    public Praticien? Praticien { get; set; }
    public DateTime Debut { get; set; }
    public DateTime Fin { get; set; }
    public string? Motif { get; set; }
    public StatutRendezVous Statut { get; set; }
}
