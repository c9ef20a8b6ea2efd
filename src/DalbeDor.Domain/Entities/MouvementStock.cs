/*
 * Stock movement of an article, either Entree or Sortie, with a quantity, an optional note and a
 * date.
 */
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class MouvementStock
{
    public int Id { get; set; }
    public int ArticleId { get; set; }
    public TypeMouvement Type { get; set; }
    public decimal Quantite { get; set; }
    public string? Note { get; set; }
    public DateTime Date { get; set; }
}
