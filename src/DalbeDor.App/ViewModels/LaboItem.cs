/*
 * Holds one laboratory job already formatted as text for the grid, plus flags that mark an overdue
 * return and which status change fits the job's current status.
 */
namespace DalbeDor.App.ViewModels;

public class LaboItem
{
    public int Id { get; set; }
    public string Patient { get; set; } = "";
    public string Laboratoire { get; set; } = "";
    public string Nature { get; set; } = "";
    public string Envoi { get; set; } = "";
    public string RetourPrevu { get; set; } = "";
    public string Cout { get; set; } = "";
    public string Statut { get; set; } = "";
    public bool EnRetard { get; set; }
    public bool PeutRecevoir { get; set; }
    public bool PeutPoser { get; set; }
}
