/*
 * Quote line whose ActeId becomes null if its act is deleted.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DalbeDor.Domain.Entities;

public class LigneDevis
{
    public int Id { get; set; }
    public int DevisId { get; set; }
    public int? ActeId { get; set; }
    public string Libelle { get; set; } = "";
    public int Quantite { get; set; } = 1;
    public decimal PrixUnitaire { get; set; }
    /// <summary>
    /// Not stored. For example, 2 × 3000 gives 6000.
    /// </summary>
    [NotMapped] public decimal SousTotal => Quantite * PrixUnitaire;
}
