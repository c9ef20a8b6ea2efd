/*
 * Talks to a remote site over HTTP with JSON to fetch the latest version, request an online
 * activation and poll its status, and send support reports. It also keeps a pending activation
 * request in a local file so the request survives a restart. Every POST goes through EnvoyerAsync,
 * which turns an error status into an exception and a null body into InvalidDataException. The
 * client and serializer options are static and shared by all calls. Adresse is read on each
 * request, so changing it affects only later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalbeDor.App.Services;

/// <summary>
/// Interroge le site DalbeDor : dernière version, activation en ligne et support.
/// </summary>
public static class SiteService
{
    public static string Adresse { get; set; } = "https://site-editeur.example";
    /// <summary>
    /// One client serves every request for the life of the process, and each request gives up after
    /// 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    public sealed record InfoVersion(string Version, string Url, string Sha256, long Taille, string Notes);
    public static async Task<InfoVersion?> DerniereVersionAsync()
    {
        var v = await Http.GetFromJsonAsync<InfoVersion>($"{Adresse}/api/version.php", Options).ConfigureAwait(false);
        // A reply whose Version is missing or empty is treated as no version information and
        // returns null, not a partial record.
        return v?.Version is { Length: > 0 } ? v : null;
    }
    public sealed record Demande(int Id, string Jeton, int Postes, int Montant, string Paiement);
    /// <summary>Transmet la demande d'activation au site.</summary>
    public static Task<Demande?> DemanderActivationAsync(string pilote, string cabinetId,
        string cabinet, string telephone, string email, int postes) =>
        EnvoyerAsync<Demande>("/api/demande.php", new
        {
            pilote, cabinetId = cabinetId ?? "", cabinet, telephone, email = email ?? "", postes
        });
    public sealed record EtatDemande(int Id, string Statut, string Code, int Postes, int Montant, string Paiement);
    /// <summary>Interroge l'état de la demande ; le jeton identifie ce poste.</summary>
    public static Task<EtatDemande?> EtatAsync(int id, string jeton) =>
        EnvoyerAsync<EtatDemande>("/api/etat.php", new { id, jeton });
    /// <summary>Signalement de panne.</summary>
    public static Task EnvoyerSupportAsync(string cabinet, string telephone, string? pilote,
        string version, string message, IDictionary<string, string> pieces) =>
        EnvoyerAsync<JsonElement>("/api/support.php", new { cabinet, telephone, pilote = pilote ?? "", version, message, pieces });
#nullable disable
    private static async Task<T> EnvoyerAsync<T>(string chemin, object corps)
    {
        // The status is checked only after the body has been read, because that body may carry the
        // error text.
        using var r = await Http.PostAsJsonAsync($"{Adresse}{chemin}", corps).ConfigureAwait(false);
        var contenu = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
        {
            string erreur = null;
            // The error body may not be JSON or may lack an "erreur" string. Any such failure is
            // ignored so the generic status message is used, for example "répondu 503".
            try { erreur = JsonDocument.Parse(contenu).RootElement.GetProperty("erreur").GetString(); } catch { }
            throw new InvalidOperationException(erreur ?? $"Le site DalbeDor a répondu {(int)r.StatusCode}.");
        }
        // A body that is the literal null deserializes to null and is rejected here. Callers
        // therefore get an object or an exception.
        return JsonSerializer.Deserialize<T>(contenu, Options)
            ?? throw new InvalidDataException("Réponse vide du site DalbeDor.");
    }
#nullable restore

    /// <summary>Demande d'activation en ligne gardée sur le poste.</summary>
    public sealed record DemandeEnCours(int Id, string Jeton, int Postes, int Montant, string Paiement);

    /// <summary>Une panne d'électricité ne doit pas obliger le cabinet à recommencer.</summary>
    private static string FichierDemande => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor", "activation-en-ligne.json");
    public static DemandeEnCours? LireDemande()
    {
        // A missing file, an unreadable file and malformed JSON all return null, so callers cannot
        // tell these cases apart.
        try { return File.Exists(FichierDemande) ? JsonSerializer.Deserialize<DemandeEnCours>(File.ReadAllText(FichierDemande)) : null; }
        catch { return null; }
    }
    public static void GarderDemande(DemandeEnCours d)
    {
        try
        {
            // Passing null clears the stored request instead of writing it.
            if (d == null) { File.Delete(FichierDemande); return; }
            // Creates the application folder on first use so the write does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(FichierDemande)!);
            File.WriteAllText(FichierDemande, JsonSerializer.Serialize(d));
        }
        catch { }
    }
}
