/*
 * Quantity of one article used by one act; the ActeId and ArticleId pair is unique.
 */
namespace DalbeDor.Domain.Entities;

public class KitActe
{
    public int Id { get; set; }
    public int ActeId { get; set; }
    public Acte Acte { get; set; } = null!;
    public int ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public decimal Quantite { get; set; }
}
