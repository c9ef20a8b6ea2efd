using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

/// <summary>
/// Each change adds a row, so the latest row for a tooth gives its state.
/// </summary>
public class EtatDent
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    /// <summary>Dent en numérotation FDI ; la ligne la plus récente d'une dent fait foi.</summary>
    public int Numero { get; set; }
    public EtatDentaire Etat { get; set; }
}
