/*
 * Carries a conversion outcome in settable properties; Details can be filled but not replaced, and
 * Message starts empty.
 */
using System.Collections.Generic;

namespace DalbeDor.App.Services;

/// <summary>Résultat d'une conversion d'archive.</summary>
public sealed class RapportConversion
{
    public bool Reussie { get; set; }
    public string? Archive { get; set; }
    public string? SauvegardeSaine { get; set; }
    public string Message { get; set; } = "";
    public List<string> Details { get; } = new();
}
