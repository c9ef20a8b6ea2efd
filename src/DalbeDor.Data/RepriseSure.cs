using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace DalbeDor.Data;

/// <summary>
/// Rejoue une opération interrompue par une coupure passagère du réseau ou du serveur.
/// Les conflits de concurrence ne sont pas rejoués ici : Concurrence.Reessayer s'en charge.
/// </summary>
public class RepriseSure : NpgsqlRetryingExecutionStrategy
{
    /// <summary>
    /// At most three retries after the first attempt; if they all fail, the operation fails.
    /// </summary>
    public RepriseSure(ExecutionStrategyDependencies dependencies)
        : base(dependencies, maxRetryCount: 3) { }
}
