/*
 * Looks up the cabinet's IP address in the database, then tries a short TCP connection to the
 * kiosk port at that address to report whether the kiosk answers and at which URL. EnMarche and
 * Adresse only hold meaningful values after Demarrer has run.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.Services;

public class KiosqueService
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private string? _ip;
    public static int Port => DalbeDor.Commun.Ports.Kiosque;

    public KiosqueService(IDbContextFactory<DalbeDorDbContext> factory) { _factory = factory; }

    public bool EnMarche { get; private set; }
    /// <summary>
    /// Empty when no IP was found, so callers test for "" rather than null.
    /// </summary>
    public string Adresse => !string.IsNullOrEmpty(_ip) ? $"http://{_ip}:{Port}/" : "";

    /// <summary>
    /// Adresses réseau du poste, fournies par DalbeDor.Commun.Reseau à chaque lecture.
    /// </summary>
    public static IReadOnlyList<string> Adresses => DalbeDor.Commun.Reseau.Adresses;

    public void Demarrer()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // With several Cabinet rows, the lowest Id wins; a database error leaves _ip null,
            // which turns the kiosk off below.
            _ip = db.Cabinet.AsNoTracking().OrderBy(c => c.Id).Select(c => c.AdresseIp).FirstOrDefault();
        }
        catch { _ip = null; }
        EnMarche = false;
        // Sans IP dans les Paramètres, pas de kiosque.
        if (string.IsNullOrEmpty(_ip)) return;
        try
        {
            using var c = new TcpClient();
            // Waits at most 800 ms; a timeout, a refused connection or an exception all leave
            // EnMarche false.
            EnMarche = c.ConnectAsync(_ip, Port).Wait(TimeSpan.FromMilliseconds(800)) && c.Connected;
        }
        catch { EnMarche = false; }
    }
}
