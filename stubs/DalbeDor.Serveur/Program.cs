// Doublure du service « DalbeDor Serveur » du PC principal (un autre programme, absent de ces fichiers).
// Programme console : prépare la base du cabinet, publie la licence signée, répond à la découverte
// sert l'appairage des postes et le kiosque patient. Sans TLS ni durcissement des rôles PostgreSQL.
using System.Runtime.InteropServices;
using DalbeDor.Commun;

namespace DalbeDor.PcPrincipal;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var arret = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; arret.Cancel(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; arret.Cancel(); });
        try { await Serveur.Executer(args, arret.Token); return 0; }
        catch (Exception ex) { Console.Error.WriteLine("Échec du serveur : " + ex.Message); return 1; }
    }
}

/// <summary>
/// Point d'entrée, utilisable aussi dans le processus d'un test : le serveur tourne jusqu'à <c>arret</c>.
/// Réglages : --hote, --port (PostgreSQL), --utilisateur, --mot-de-passe (compte d'administration),
/// --base, --racine (dossier des fichiers du PC principal), --decalage-ports N.
/// </summary>
public static class Serveur
{
    public static async Task Executer(string[] args, CancellationToken arret)
    {
        string? Reglage(string nom) { int i = Array.IndexOf(args, nom); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        Ports.DecalerPourTests(args);
        if (Reglage("--racine") is { Length: > 0 } racine) Chemins.Racine = Path.GetFullPath(racine);
        var service = new ServiceCabinet(Reglage("--hote") ?? "127.0.0.1",
            int.TryParse(Reglage("--port"), out var port) ? port : Ports.Base,
            Reglage("--utilisateur") ?? "postgres", Reglage("--mot-de-passe"), Reglage("--base") ?? "dalbedor");
        await Task.Run(service.Demarrer, arret);
        await service.Ecouter(arret);
    }
}
