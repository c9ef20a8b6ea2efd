/*
 * Log entry: date, user name as plain text, action and optional details.
 */
namespace DalbeDor.Domain.Entities;

public class JournalAction
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Utilisateur { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Details { get; set; }
}
