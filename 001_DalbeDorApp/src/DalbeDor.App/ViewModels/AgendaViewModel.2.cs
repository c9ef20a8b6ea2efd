namespace DalbeDor.App.ViewModels;

/// <summary>Une ligne de l'agenda du jour.</summary>
public class AgendaItem
{
    public int Id { get; set; }
    public string Heure { get; set; } = "";
    public string Patient { get; set; } = "";
    public string Praticien { get; set; } = "";
    public string Motif { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Statut { get; set; } = "";
}
