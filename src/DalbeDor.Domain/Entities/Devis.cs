/*
 * Patient quote with lines and a status. Its expiry date and total are computed in memory and are
 * not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class Devis
{
    public int Id { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public DateTime DateCreation { get; set; }
    public StatutDevis Statut { get; set; }
    /// <summary>Durée de validité ; 0 ou moins vaut 30 jours.</summary>
    public int ValiditeJours { get; set; } = 30;
    public bool StockConsomme { get; set; }
    public ICollection<LigneDevis> Lignes { get; set; } = new List<LigneDevis>();
    /// <summary>
    /// A ValiditeJours of 0 or -5 gives DateCreation plus 30 days; a value of 15 gives plus 15
    /// days.
    /// </summary>
    [NotMapped] public DateTime DateExpiration => DateCreation.AddDays(ValiditeJours > 0 ? ValiditeJours : 30);
    /// <summary>
    /// Sums only the lines that are loaded: without Include(Lignes) it is 0, which is why
    /// StatsViewModel includes them.
    /// </summary>
    [NotMapped] public decimal Total => Lignes.Sum(l => l.SousTotal);
}
