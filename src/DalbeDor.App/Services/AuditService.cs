using System;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.Services;

/// <summary>
/// Historise les actions des utilisateurs : qui a changé quoi.
/// </summary>
public class AuditService
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;

    public AuditService(IDbContextFactory<DalbeDorDbContext> factory, SessionService session)
    {
        _factory = factory;
        _session = session;
    }

    /// <summary>Ajoute une ligne au journal ; ne bloque jamais l'opération appelante.</summary>
    public void Log(string action, string? details = null)
    {
        try
        {
            // A fresh context per entry keeps the log write out of the caller's pending changes.
            // Any failure, including during context creation, is swallowed below.
            using var ctx = _factory.CreateDbContext();
            ctx.JournalActions.Add(new JournalAction
            {
                Date = DateTime.Now,
                Utilisateur = string.IsNullOrEmpty(_session.NomUtilisateur) ? "—" : _session.NomUtilisateur,
                Action = action,
                Details = details
            });
            ctx.SaveChanges();
        }
        catch
        {
            // L'audit ne doit jamais bloquer la saisie clinique.
        }
    }
}
