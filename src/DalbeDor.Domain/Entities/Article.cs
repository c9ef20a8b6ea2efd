/*
 * Stock item holding quantity on hand, alert threshold and purchase price, all decimal, so
 * fractional quantities are allowed.
 */
namespace DalbeDor.Domain.Entities;

public class Article
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Categorie { get; set; }
    public string Unite { get; set; } = "unité";
    public decimal QuantiteStock { get; set; }
    public decimal SeuilAlerte { get; set; }
    public decimal PrixAchat { get; set; }
}
