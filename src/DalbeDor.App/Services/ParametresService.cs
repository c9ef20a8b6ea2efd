using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalbeDor.Commun;
using DalbeDor.Data;

namespace DalbeDor.App.Services;

/// <summary>
/// Paramètres du cabinet. L'identité (nom, adresse, téléphone, praticien) est commune à tous les
/// postes : elle vit dans la ligne Cabinet du serveur. Le reste est propre à ce poste
/// (%LocalAppData%\DalbeDor\parametres.json).
/// </summary>
public class Parametres
{
    public string NomCabinet { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Praticien { get; set; } = "";
    public string Langue { get; set; } = "fr";
    /// <summary>Dossier des données de la v1.4 (reprise) ; vidé une fois la reprise faite.</summary>
    public string? DossierDonnees { get; set; }
    public string? TypePoste { get; set; }
    public string? AdresseKiosque { get; set; }
}

public class ParametresService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly string _chemin;

    /// <summary>Paramètres en cours ; jamais null.</summary>
    public Parametres Courant { get; private set; }

    public ParametresService(IDbContextFactory<DalbeDorDbContext> factory)
        : this(factory, Path.Combine(Chemins.Data, "parametres.json")) { }

    /// <summary>Fichier local imposé (tests).</summary>
    internal ParametresService(IDbContextFactory<DalbeDorDbContext> factory, string chemin)
    {
        _factory = factory; _chemin = chemin;
        Courant = Lire(chemin); // le fichier local seulement : la base n'est pas encore forcément joignable
    }

    private static Parametres Lire(string chemin)
    {
        try
        {
            // A file that contains just "null" deserialises to null and gives the defaults.
            if (File.Exists(chemin) && JsonSerializer.Deserialize<Parametres>(File.ReadAllText(chemin)) is { } p)
            {
                // Un « null » écrit à la main ne doit pas arriver jusqu'aux PDF.
                p.NomCabinet ??= ""; p.Adresse ??= ""; p.Telephone ??= ""; p.Praticien ??= ""; p.Langue ??= "fr";
                return p;
            }
        }
        catch { /* fichier illisible : valeurs par défaut */ }
        return new Parametres();
    }

    /// <summary>Reprend l'identité du cabinet depuis le serveur. Lève une exception si la base est injoignable.</summary>
    public void ChargerIdentite(IDbContextFactory<DalbeDorDbContext> factory)
    {
        using var db = factory.CreateDbContext();
        var cabinet = db.Cabinet.AsNoTracking().OrderBy(c => c.Id).FirstOrDefault();
        // With no Cabinet row, the identity read from the local file is kept.
        if (cabinet is null) return;
        Courant.NomCabinet = cabinet.NomCabinet ?? ""; Courant.Adresse = cabinet.Adresse ?? "";
        Courant.Telephone = cabinet.Telephone ?? ""; Courant.Praticien = cabinet.Praticien ?? "";
    }

    /// <summary>
    /// Enregistre l'identité dans la fiche du cabinet (tous les postes), puis l'ensemble dans le
    /// fichier local. Hors ligne, lève une exception et rien n'est enregistré.
    /// </summary>
    public void Enregistrer(Parametres p)
    {
        // The server is written first. If it fails, the exception leaves before the local file is
        // touched, so the two never diverge.
        using (var db = _factory.CreateDbContext())
        {
            var cabinet = db.Cabinet.OrderBy(c => c.Id).FirstOrDefault()
                ?? throw new InvalidOperationException("La fiche du cabinet n'existe pas encore sur le PC principal.");
            cabinet.NomCabinet = p.NomCabinet; cabinet.Adresse = p.Adresse;
            cabinet.Telephone = p.Telephone; cabinet.Praticien = p.Praticien;
            db.SaveChanges();
        }
        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_chemin)!);
        File.WriteAllText(_chemin, JsonSerializer.Serialize(p, Options));
        // Courant becomes the caller's object itself, so later edits to p are visible through
        // Courant.
        Courant = p;
    }
}
