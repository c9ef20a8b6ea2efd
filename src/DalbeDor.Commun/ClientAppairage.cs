/*
 * Pairs this workstation with the main PC over the pairing channel. The constructor loads or
 * creates the workstation's persistent ECDH key and publishes its public key. The caller must set
 * Cabinet, for example from a Chercher discovery result, before calling any exchange. Demander
 * commits to a random value, then reveals it once the server has sent its own value, and derives a
 * verification code from both. Etat is then polled, Recevoir decrypts the returned access data
 * with that same key, and Confirmer proves receipt to the server.
 */
namespace DalbeDor.Commun;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Client d'appairage d'un poste auprès du PC principal.
/// </summary>
public sealed class ClientAppairage
{
    /// <summary>
    /// Private key reused by every exchange: Demander advertises its public half, and Recevoir and
    /// Confirmer use it with the cabinet key.
    /// </summary>
    private readonly ECDiffieHellman _cle;
    public ClientAppairage() : this(EmpreinteMateriel.MachineId, Chemins.ClePoste) { }
    public ClientAppairage(string machineId, string cheminCle) { MachineId = machineId; _cle = Cles.ChargerOuCreerEchange(cheminCle); ClePublique = Appairage.ClePublique(_cle); }

    public string ClePublique { get; }
    public string MachineId { get; }
    public AnnonceCabinet? Cabinet { get; set; }

    public static List<AnnonceCabinet> Chercher(System.Net.IPAddress[]? cibles = null, int secondes = 3)
        => Decouverte.Chercher(TimeSpan.FromSeconds(secondes), null, cibles);

    public ReponseServeur Envoyer(RequeteServeur requete)
    {
        if (Cabinet == null) throw new InvalidOperationException("Aucun PC principal choisi.");
        // Every request goes through this single call, so all exchanges share the same address,
        // port and timeout.
        return Canal.Echanger(Cabinet.Ip, Cabinet.PortAppairage, requete, 5000);
    }

    /// <summary>Code de vérification de la dernière demande révélée.</summary>
    public string? CodeVerification { get; private set; }

    /// <summary>Engage d'abord l'alea du poste, puis le révèle une fois l'alea du serveur reçu.</summary>
    public ReponseServeur Demander(string demandeur, int role)
    {
        if (Cabinet == null) throw new InvalidOperationException("Aucun PC principal choisi.");
        // A fresh random value is drawn on each call, so a repeated Demander never reuses an
        // earlier commitment.
        var aleaClient = Appairage.NouvelAlea();
        var r1 = Envoyer(new RequeteServeur { Type = "appairer", MachineId = MachineId, NomPc = Environment.MachineName,
            Demandeur = demandeur, Role = role, ClePoste = ClePublique, Engagement = Appairage.Engagement(ClePublique, aleaClient) });
        // Any state other than "engage", or a missing server value, returns the first reply
        // unchanged and the reveal step is skipped.
        if (r1.Etat != "engage" || string.IsNullOrEmpty(r1.AleaServeur)) return r1;

        var r2 = Envoyer(new RequeteServeur { Type = "reveler", MachineId = MachineId, ClePoste = ClePublique, Alea = aleaClient });
        // The code is only refreshed on "attente"; otherwise the value from an earlier request
        // stays in place.
        if (r2.Etat == "attente")
            CodeVerification = Appairage.CodeVerification(Cabinet.Cle, ClePublique, aleaClient, r1.AleaServeur);
        return r2;
    }

    /// <summary>Interroge l'état d'une demande.</summary>
    public ReponseServeur Etat() => Envoyer(new RequeteServeur { Type = "etat", MachineId = MachineId, ClePoste = ClePublique });

    /// <summary>Confirme la réception des accès.</summary>
    public ReponseServeur Confirmer()
    {
        // The timestamp is sent in clear and also signed inside "recu|MachineId|ticks", so the two
        // must match.
        long h = DateTime.UtcNow.Ticks;
        return Envoyer(new RequeteServeur { Type = "recu", MachineId = MachineId, ClePoste = ClePublique,
            Horodatage = h,
            Preuve = Appairage.Preuve(_cle, Cabinet!.Cle, $"recu|{MachineId}|{h}") });
    }

    /// <summary>
    /// Déchiffre les accès reçus SANS les enregistrer.
    /// </summary>
    public (ConfigServeur Config, string Identifiant, string Pin) Recevoir(ReponseServeur r)
    {
        if (Cabinet == null) throw new InvalidOperationException("Aucun PC principal choisi.");
        var enClair = Appairage.Dechiffrer(_cle, Cabinet.Cle, r.Nonce!, r.Chiffre!, r.Tag!, MachineId);
        var acces = System.Text.Json.JsonSerializer.Deserialize<AccesPoste>(enClair, Json.Options)
            ?? throw new InvalidDataException("Accès vides.");
        // The decrypted buffer is wiped right after deserialization, so the plaintext bytes do not
        // linger in memory.
        CryptographicOperations.ZeroMemory(enClair);
        if (acces.CabinetId != Cabinet.Cabinet)
            throw new InvalidDataException("Réponse d'un autre cabinet.");

        // The address that actually answered discovery takes priority, and the server-reported
        // host is used only when that address is empty.
        var hote = string.IsNullOrEmpty(Cabinet.Ip) ? acces.Hote : Cabinet.Ip;
        var config = new ConfigServeur
        {
            Hote = hote, Port = acces.PortBase, Base = acces.Base,
            Utilisateur = acces.Utilisateur, MotDePasseProtege = ConfigServeur.Proteger(acces.MotDePasse),
            CabinetId = acces.CabinetId, NomPcServeur = acces.NomPcServeur,
            PortAppairage = Cabinet.PortAppairage, CleServeur = acces.CleServeur,
            EmpreinteTls = acces.EmpreinteTls, ClePilote = acces.ClePilote, PiloteId = acces.PiloteId
        };
        // The identifier and PIN are returned apart from the configuration, and the password is
        // stored in it only in DPAPI-protected form.
        return (config, acces.Identifiant, acces.Pin);
    }
}
