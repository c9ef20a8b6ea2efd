using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DalbeDor.App.Services;

/// <summary>
/// Mot d'ordre : deux postes ne s'écrasent jamais en silence. Une écriture en conflit
/// est rejouée, ou signalée à l'utilisateur.
/// </summary>
public static class Concurrence
{
    public const string MessageConflit =
        "Un autre poste vient de modifier la même information. Votre dernière " +
        "action n'a pas été enregistrée : rouvrez l'écran pour voir les données " +
        "à jour, puis recommencez si besoin.";

    /// <summary>
    /// Exécute l'opération (qui relit puis enregistre) et la rejoue tant que
    /// un conflit est signalé. <paramref name="essais"/> borne le nombre de tentatives.
    /// </summary>
    public static T Reessayer<T>(Func<T> operation, int essais = 25)
    {
        // The loop ends only by returning or by rethrowing. On attempt number essais, or on the
        // first attempt when essais ≤ 1, the conflict propagates. Other exceptions are never
        // retried.
        for (var tentative = 1; ; tentative++)
        {
            try
            {
                return operation();
            }
            catch (DbUpdateConcurrencyException) when (tentative < essais)
            {
                Attendre(tentative);
            }
        }
    }

    /// <summary>L'exception signale-t-elle un conflit d'écriture ?</summary>
    public static bool EstConflit(Exception ex)
    {
        // Inner exceptions are walked because the database error can arrive wrapped inside another
        // exception.
        for (var courant = ex; courant is not null; courant = courant.InnerException)
        {
            if (courant is DbUpdateConcurrencyException) return true;
            // Violation d'unicité côté base
            if (courant is PostgresException pg && pg.SqlState == PostgresErrorCodes.UniqueViolation) return true;
        }
        return false;
    }

    // Le pas croît pour ne pas rejouer les deux postes au même instant ; la gigue
    // décale leurs tentatives.
    private static void Attendre(int tentative)
    {
        // Growth stops at 6. Next(5, 30) yields 5 to 29 ms, so attempt 3 waits 15 to 87 ms, and no
        // wait exceeds 174 ms.
        var pas = Math.Min(tentative, 6);
        Thread.Sleep(Random.Shared.Next(5, 30) * pas);
    }
}
