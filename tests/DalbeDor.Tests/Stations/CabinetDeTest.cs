using System.Net.Sockets;
using DalbeDor.Commun;
using Npgsql;

namespace DalbeDor.Tests.Stations;

/// <summary>
/// Un PC principal de test : la doublure du service « DalbeDor Serveur » dans ce processus, sur une
/// base df_test_… et des ports décalés, avec ses fichiers dans un dossier temporaire.
/// </summary>
public sealed class CabinetDeTest : IDisposable
{
    public string Racine { get; } = Directory.CreateTempSubdirectory("df-cabinet-").FullName;
    /// <summary>
    /// The process id in the base name keeps concurrent test runs from sharing one PostgreSQL
    /// database.
    /// </summary>
    public string Base { get; } = ConfigServeur.PrefixeTest + "cabinet_" + Environment.ProcessId;
    readonly string[] _args;
    CancellationTokenSource _arret = new();
    Task _serveur = Task.CompletedTask;

    public CabinetDeTest()
    {
        var b = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALBEDOR_TEST_PG")
            ?? throw new InvalidOperationException("DALBEDOR_TEST_PG n'est pas définie (voir README)."));
        _args = new[] { "--hote", b.Host ?? "127.0.0.1", "--port", b.Port.ToString(), "--utilisateur", b.Username ?? "postgres",
            "--mot-de-passe", b.Password ?? "", "--base", Base, "--racine", Racine, "--decalage-ports", "321" };
        Demarrer();
    }

    /// <summary>La configuration que le serveur écrit pour le poste du PC principal.</summary>
    public ConfigServeur Poste => ConfigServeur.Charger(new[] { "--config", Chemins.ConfigPoste })!;

    public void Demarrer()
    {
        _arret = new CancellationTokenSource();
        _serveur = DalbeDor.PcPrincipal.Serveur.Executer(_args, _arret.Token);
        // This polls every 200 ms until the pairing port accepts a TCP connection. A faulted
        // server task rethrows its own exception at once. Once 90 s have passed, the filter is
        // false and the SocketException escapes.
        for (var fin = DateTime.UtcNow.AddSeconds(90); ; Thread.Sleep(200))
        {
            if (_serveur.IsFaulted) _serveur.GetAwaiter().GetResult();
            try { using var c = new TcpClient(); c.Connect("127.0.0.1", Ports.Appairage); return; }
            catch (SocketException) when (DateTime.UtcNow < fin) { }
        }
    }

    public void Arreter()
    {
        _arret.Cancel();
        // Waiting is capped at 20 s. Errors raised by the cancelled task are ignored so that
        // Dispose still removes the base and folder.
        try { _serveur.Wait(TimeSpan.FromSeconds(20)); } catch { }
    }

    public void Dispose()
    {
        Arreter();
        // Each cleanup step is guarded separately, so a failed database drop does not leave the
        // temporary folder behind.
        try { ConfigServeur.Charger(new[] { "--config", Chemins.ConfigAdmin })!.SupprimerBase(Base); } catch { }
        try { Directory.Delete(Racine, true); } catch { }
    }
}
