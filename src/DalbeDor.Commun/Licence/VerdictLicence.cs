/*
 * Immutable licence verdict whose defaults make an empty instance invalid and expired.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalbeDor.Commun;

/// <summary>Verdict rendu au reste de l'application.</summary>
public sealed record VerdictLicence
{
    public bool Valide { get; init; }
    public EtatLicence Etat { get; init; } = EtatLicence.Expiree;
    public string Mode { get; init; } = "";
    public DateTime? Expiration { get; init; }
    public int JoursRestants { get; init; }
    /// <summary>Nombre de postes autorisés par la licence.</summary>
    public int PostesAutorises { get; init; }
    public string Pilote { get; init; } = "";
    public string CabinetId { get; init; } = "";
    public int HeuresAutonomie { get; init; }
    public long Ticks { get; init; }
    public string Motif { get; init; } = "";

    /// <summary>
    /// Sets only the validity flag and the reason, so Etat stays at its default Expiree and every
    /// count stays zero, whatever the motif.
    /// </summary>
    public static VerdictLicence Refus(string motif) => new() { Valide = false, Motif = motif };
}
