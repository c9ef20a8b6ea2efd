/*
 * Catalogue act: a label and a price, used by quote lines and kits.
 */
namespace DalbeDor.Domain.Entities;

public class Acte
{
    public int Id { get; set; }
    public string Libelle { get; set; } = "";
    public decimal Tarif { get; set; }
}
