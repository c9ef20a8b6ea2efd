/*
 * One row per tooth and date for a patient: six integer values P1 to P6 and a bleeding flag,
 * linked to Patient through PatientId.
 */
namespace DalbeDor.Domain.Entities;

public class MesureParo
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public int Dent { get; set; }
    public int P1 { get; set; }
    public int P2 { get; set; }
    public int P3 { get; set; }
    public int P4 { get; set; }
    public int P5 { get; set; }
    public int P6 { get; set; }
    public bool Saignement { get; set; }
    public DateTime Date { get; set; }
}
