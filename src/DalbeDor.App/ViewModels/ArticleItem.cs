/*
 * Flat row of an Id, text fields and one boolean flag; every string starts empty instead of null.
 */
namespace DalbeDor.App.ViewModels;

public class ArticleItem
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Categorie { get; set; } = "";
    public string Stock { get; set; } = "";
    public string Seuil { get; set; } = "";
    public string Statut { get; set; } = "";
    public bool EstBas { get; set; }
}
