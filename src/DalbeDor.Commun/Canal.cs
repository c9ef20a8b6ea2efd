/*
 * Frames JSON messages on a stream as a 4-byte little-endian length followed by the UTF-8 JSON
 * bytes. Reads and writes must follow this same layout on both ends. The exchange helpers open a
 * TCP connection, write one request, read one reply and close, all under a single timeout.
 */
using System.Buffers.Binary; using System.IO; using System.Net.Sockets; using System.Text.Json; using System.Threading;
namespace DalbeDor.Commun;
public static class Canal
{
    /// <summary>
    /// Only the reader enforces this limit. A larger message is still written, but the peer's
    /// LireAsync rejects it.
    /// </summary>
    public const int TailleMax = 65536;
    public static async System.Threading.Tasks.Task EcrireAsync<T>(Stream flux, T message, CancellationToken ct)
    {
        var octets = JsonSerializer.SerializeToUtf8Bytes(message, Json.Options);
        var entete = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(entete, octets.Length);
        await flux.WriteAsync(entete, ct).ConfigureAwait(false); await flux.WriteAsync(octets, ct).ConfigureAwait(false); await flux.FlushAsync(ct).ConfigureAwait(false);
    }
    public static async System.Threading.Tasks.Task<T?> LireAsync<T>(Stream flux, CancellationToken ct)
    {
        // ReadExactlyAsync throws if the stream ends before all four header bytes arrive.
        var entete = new byte[4]; await flux.ReadExactlyAsync(entete, ct).ConfigureAwait(false);
        // A length of zero, a negative length or one above 65536 is rejected before any buffer is
        // allocated.
        int taille = BinaryPrimitives.ReadInt32LittleEndian(entete); if (taille <= 0 || taille > TailleMax) throw new InvalidDataException("Trame invalide.");
        var octets = new byte[taille]; await flux.ReadExactlyAsync(octets, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(octets, Json.Options);
    }
    public static ReponseServeur Echanger(string hote, int port, RequeteServeur requete, int delaiMs = 5000)
        => System.Threading.Tasks.Task.Run(() => EchangerAsync(hote, port, requete, delaiMs)).GetAwaiter().GetResult();
    public static async System.Threading.Tasks.Task<ReponseServeur> EchangerAsync(string hote, int port, RequeteServeur requete, int delaiMs = 5000)
    {
        // One deadline covers the connect, write and read together. Once it passes, the pending
        // call throws OperationCanceledException.
        using var limite = new CancellationTokenSource(delaiMs);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(hote, port, limite.Token).ConfigureAwait(false);
        using var flux = tcp.GetStream();
        await EcrireAsync(flux, requete, limite.Token).ConfigureAwait(false);
        // A body that deserializes to null, such as JSON null, becomes an error reply instead of a
        // null result.
        return await LireAsync<ReponseServeur>(flux, limite.Token).ConfigureAwait(false) ?? new ReponseServeur { Etat = "erreur", Motif = "Réponse vide du PC principal." };
    }
}
