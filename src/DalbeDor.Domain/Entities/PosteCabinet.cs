/*
 * Workstation known to the main PC, with at most one row per MachineId (unique index). Retire
 * flags a workstation as removed without deleting its row.
 */
namespace DalbeDor.Domain.Entities;

public class PosteCabinet
{
    public int Id { get; set; }
    public string MachineId { get; set; } = "";
    public string NomPc { get; set; } = "";
    /// <summary>Compte PostgreSQL du poste.</summary>
    public string Compte { get; set; } = "";
    public long PremierTicks { get; set; }
    public long DernierContactTicks { get; set; }
    public bool Retire { get; set; }
    public string? DernierUtilisateur { get; set; }
}
