namespace DalbeDor.Commun;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

/// <summary>
/// Connection settings of a poste, stored as JSON at Chemins.ConfigPoste unless another path is
/// given.
/// </summary>
public sealed class ConfigServeur
{
    public string Hote { get; set; } = "127.0.0.1";
    public int Port { get; set; } = Ports.Base;
    public string Base { get; set; } = "dalbedor";
    public string Utilisateur { get; set; } = "";
    /// <summary>Mot de passe PostgreSQL, chiffré au repos par DPAPI (portée machine).</summary>
    public string? MotDePasseProtege { get; set; }
    /// <summary>
    /// Plaintext lives only in memory: Enregistrer always clears it before writing.
    /// </summary>
    public string? MotDePasse { get; set; }

    /// <summary>Dossier des outils PostgreSQL (ex: C:\Program Files\PostgreSQL\17\bin).</summary>
    public string? DossierOutils { get; set; }
    /// <summary>Dossier des données PostgreSQL (ex: C:\Program Files\PostgreSQL\17\data).</summary>
    public string? DossierDonneesPg { get; set; }

    public string? CabinetId { get; set; }
    public string? NomPcServeur { get; set; }
    public int PortAppairage { get; set; } = Ports.Appairage;
    public string? CleServeur { get; set; }
    /// <summary>Empreinte SHA-256 du certificat du serveur. Tant qu'elle manque, TLS n'est pas exigé.</summary>
    public string? EmpreinteTls { get; set; }
    /// <summary>Clé publique du pilote, reçue à l'appairage.</summary>
    public string? ClePilote { get; set; }
    /// <summary>Identité du pilote, reçue à l'appairage.</summary>
    public string? PiloteId { get; set; }

    /// <summary>
    /// Path the config was loaded from. It stays empty for a config built in code.
    /// </summary>
    [JsonIgnore] public string Source { get; private set; } = "";

    public static string CheminParDefaut => Chemins.ConfigPoste;

    /// <summary>
    /// Returns null when the file is missing or rejected. "--config" followed by a path overrides
    /// the default, and a trailing "--config" is ignored.
    /// </summary>
    public static ConfigServeur? Charger(string[] args)
    {
        var i = Array.IndexOf(args, "--config");
        var chemin = i >= 0 && i + 1 < args.Length ? args[i + 1] : CheminParDefaut;
        if (!File.Exists(chemin))
            return null;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        try
        {
            var c = JsonSerializer.Deserialize<ConfigServeur>(File.ReadAllText(chemin), options);
            // A file with no Utilisateur is treated as damaged, the same as unparseable JSON.
            if (c != null && !string.IsNullOrWhiteSpace(c.Utilisateur)) { c.Source = chemin; return c; }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { /* fichier abîmé : on l'écarte */ }
        // The rejected file is renamed with a timestamp suffix so the next start finds no file. A
        // failed rename is ignored.
        try { File.Move(chemin, chemin + ".corrompu-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
        return null;
    }

    public void Enregistrer(string chemin)
    {
        // Works on a shallow copy so the caller's MotDePasse is left in place.
        var aEcrire = (ConfigServeur)MemberwiseClone();
        // An existing MotDePasseProtege wins, and MotDePasse is then dropped even if it differs.
        if (!string.IsNullOrEmpty(aEcrire.MotDePasse) && string.IsNullOrEmpty(aEcrire.MotDePasseProtege))
            aEcrire.MotDePasseProtege = Proteger(aEcrire.MotDePasse);
        aEcrire.MotDePasse = null;
        var json = JsonSerializer.Serialize(aEcrire, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        // Atomicité : l'ancien contenu ou le nouveau, jamais un fichier à moitié écrit.
        Cles.EcrireNeuf(chemin, System.Text.Encoding.UTF8.GetBytes(json));
    }

    /// <summary>Chiffre un secret pour ce PC (DPAPI machine, avec entropie).</summary>
    public static string Proteger(string clair)
        => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(clair), Entropie, System.Security.Cryptography.DataProtectionScope.LocalMachine));
    /// <summary>
    /// This differs from the entropy in Cles, so a blob from one cannot be unprotected with the
    /// other's entropy.
    /// </summary>
    static readonly byte[] Entropie = System.Text.Encoding.UTF8.GetBytes("DalbeDor|serveur|v2");

    /// <summary>
    /// Returns false when the password is empty or DPAPI refuses the blob, for instance on another
    /// PC.
    /// </summary>
    public bool MotDePasseLisible() { try { return !string.IsNullOrEmpty(MotDePasseClair()); } catch { return false; } }
    string MotDePasseClair()
    {
        // The protected value wins when both are set.
        if (!string.IsNullOrEmpty(MotDePasseProtege))
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(MotDePasseProtege), Entropie, System.Security.Cryptography.DataProtectionScope.LocalMachine));
        return MotDePasse ?? "";
    }

    public string Chaine(string? baseForcee = null)
    {
        // Timeout and CommandTimeout are in seconds. ApplicationName shows the connecting PC in
        // server-side session lists.
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = Hote, Port = Port, Database = baseForcee ?? Base,
            Username = Utilisateur, Password = MotDePasseClair(),
            Timeout = 5, CommandTimeout = 30, KeepAlive = 30, MaxPoolSize = 10,
            ApplicationName = "DalbeDor-" + Environment.MachineName
        };
        return b.ConnectionString;
    }

    /// <summary>Source de connexions ; avec une empreinte connue, TLS et liaison de canal sont exigés.</summary>
    public NpgsqlDataSource CreerSource(string? baseForcee = null)
    {
        var b = new NpgsqlDataSourceBuilder(Chaine(baseForcee));
        // Without EmpreinteTls, Npgsql's default TLS behaviour applies and no certificate is
        // pinned.
        if (!string.IsNullOrEmpty(EmpreinteTls))
        {
            // Le certificat est vérifié par son empreinte.
            b.ConnectionStringBuilder.SslMode = SslMode.Require;
            // Channel binding ties the SCRAM login to this TLS session.
            b.ConnectionStringBuilder.ChannelBinding = ChannelBinding.Require;
            var attendue = EmpreinteTls!;
            // The callback replaces chain validation. A certificate is accepted only if its
            // SHA-256 fingerprint matches, whatever its issuer or name.
            b.UseUserCertificateValidationCallback((_, certificat, _, _) =>
                certificat != null && string.Equals(EmpreinteDe(certificat.GetRawCertData()), attendue, StringComparison.OrdinalIgnoreCase));
        }
        return b.Build();
    }

    /// <summary>Empreinte SHA-256 d'un certificat en hexadécimal ; la comparaison est insensible à la casse.</summary>
    public static string EmpreinteDe(byte[] certificatDer) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificatDer));

    [JsonIgnore] public string Description => $"{Hote}:{Port}/{Base}";

    /// <summary>
    /// Crée une base de test vide (template0) portant un préfixe fixe.
    /// La suppression refuse toute base qui ne porte pas le préfixe.
    /// </summary>
    public const string PrefixeTest = "df_test_";
    /// <summary>
    /// Example: "Mon Test!" becomes "montest", giving
    /// df_test_montest_&lt;yyyyMMddHHmmss&gt;_&lt;pid&gt;.
    /// </summary>
    public string CreerBaseJetable(string etiquette)
    {
        // Only letters, digits and underscores pass, so no double quote can reach the quoted
        // identifier.
        var etiquettePropre = new string((etiquette ?? "test").ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (etiquettePropre.Length == 0) etiquettePropre = "test";
        var nom = PrefixeTest + etiquettePropre
            + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Environment.ProcessId;
        // Uses the postgres database because the target does not exist yet.
        using var admin = new NpgsqlConnection(Chaine("postgres"));
        admin.Open();
        using var cmd = admin.CreateCommand();
        // template0 is needed when the requested encoding may differ from template1's.
        cmd.CommandText = "CREATE DATABASE \"" + nom + "\" TEMPLATE template0 ENCODING 'UTF8'";
        cmd.ExecuteNonQuery();
        return nom;
    }
    public void SupprimerBase(string nom)
    {
        // An ordinal prefix check is the only gate before the drop.
        if (!nom.StartsWith(PrefixeTest, StringComparison.Ordinal))
            throw new InvalidOperationException("Refus de supprimer une base qui n'est pas une base de test : " + nom);
        // Aucun pool ne doit garder la base cible avant DropDatabase.
        NpgsqlConnection.ClearAllPools();
        using var admin = new NpgsqlConnection(Chaine("postgres"));
        admin.Open();
        using var cmd = admin.CreateCommand();
        // WITH (FORCE) ends other sessions on the database and needs PostgreSQL 13 or later. IF
        // EXISTS makes a repeated call harmless.
        cmd.CommandText = "DROP DATABASE IF EXISTS \"" + nom.Replace("\"", "\"\"") + "\" WITH (FORCE)";
        cmd.ExecuteNonQuery();
    }
}
