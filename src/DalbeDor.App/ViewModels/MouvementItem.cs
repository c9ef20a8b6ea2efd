/*
 * Four string fields, date and quantity included, each starting as empty text.
 */
namespace DalbeDor.App.ViewModels;

public class MouvementItem
{
    public string Date { get; set; } = "";
    public string Type { get; set; } = "";
    public string Quantite { get; set; } = "";
    public string Note { get; set; } = "";
}
