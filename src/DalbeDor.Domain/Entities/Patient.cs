/*
 * Patient record with contact details, medical history text and yes/no health flags. On PostgreSQL
 * each row also carries an xmin concurrency token.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DalbeDor.Domain.Entities;

public class Patient
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Prenom { get; set; } = "";
    /// <summary>
    /// Trimmed, so a patient with no first name gives just the surname, with no leading space.
    /// </summary>
    [NotMapped] public string NomComplet => $"{Prenom} {Nom}".Trim();
    public string? Telephone { get; set; }
    public DateTime? DateNaissance { get; set; }
    public string? Notes { get; set; }
    public string? NumeroAssure { get; set; }
    public string? Antecedents { get; set; }
    public string? Allergies { get; set; }
    public bool Diabete { get; set; }
    public bool Cardiaque { get; set; }
    public bool Anticoagulant { get; set; }
    public bool Enceinte { get; set; }
}
