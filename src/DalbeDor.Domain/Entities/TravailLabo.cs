/*
 * Laboratory work for a patient: laboratory, nature, cost, send date, optional expected return
 * date, and a status that goes Envoye, Recu, Pose.
 */
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class TravailLabo
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public string Laboratoire { get; set; } = "";
    public string Nature { get; set; } = "";
    public decimal Cout { get; set; }
    public DateTime DateEnvoi { get; set; }
    public DateTime? DateRetourPrevue { get; set; }
    public StatutLabo Statut { get; set; }
}
