/*
 * Practitioner with a display colour (default #2E86DE) and an Actif flag, which is true by
 * default.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DalbeDor.Domain.Entities;

public class Praticien
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Prenom { get; set; } = "";
    /// <summary>
    /// Trimmed, so a missing first name leaves no leading space.
    /// </summary>
    [NotMapped] public string NomComplet => $"{Prenom} {Nom}".Trim();
    public string? Specialite { get; set; }
    public string CouleurHex { get; set; } = "#2E86DE";
    public bool Actif { get; set; } = true;
}
