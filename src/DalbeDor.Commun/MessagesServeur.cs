/*
 * Defines the immutable shapes of a request, a response and a workstation's connection settings,
 * plus one shared set of JSON serializer options. Every string property starts as an empty string
 * rather than null, so a record built without a value, or deserialized from JSON that omits a
 * field, holds "" there. A string becomes null only if the JSON sets it to null explicitly. The
 * records hold data only, with no behaviour of their own.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalbeDor.Commun;

/// <summary>
/// Role and Horodatage are the only non-string members, so either one reads as 0 when the JSON
/// leaves it out.
/// </summary>
public sealed record RequeteServeur {
    public string Type {
        get;
        init;
    } = "";
    public string MachineId {
        get;
        init;
    } = "";
    public string NomPc {
        get;
        init;
    } = "";
    public string Demandeur {
        get;
        init;
    } = "";
    public int Role {
        get;
        init;
    }
    public string ClePoste {
        get;
        init;
    } = "";
    public string Code {
        get;
        init;
    } = "";
    public string Engagement {
        get;
        init;
    } = "";
    public string Alea {
        get;
        init;
    } = "";
    public string Preuve {
        get;
        init;
    } = "";
    public long Horodatage {
        get;
        init;
    }
    public string Identifiant {
        get;
        init;
    } = "";
    public string Pin {
        get;
        init;
    } = "";
}

/// <summary>
/// Postes is the only numeric member and reads as 0 when the JSON omits it.
/// </summary>
public sealed record ReponseServeur {
    public string Etat {
        get;
        init;
    } = "";
    public string Motif {
        get;
        init;
    } = "";
    public string CodeVerification {
        get;
        init;
    } = "";
    public string Cabinet {
        get;
        init;
    } = "";
    public string Version {
        get;
        init;
    } = "";
    public int Postes {
        get;
        init;
    }
    public string Nonce {
        get;
        init;
    } = "";
    public string Chiffre {
        get;
        init;
    } = "";
    public string Tag {
        get;
        init;
    } = "";
    public string AleaServeur {
        get;
        init;
    } = "";
}

public sealed record AccesPoste {
    public string CabinetId {
        get;
        init;
    } = "";
    public string NomPcServeur {
        get;
        init;
    } = "";
    public string Hote {
        get;
        init;
    } = "";
    /// <summary>
    /// Ports.Base is copied in when the record is created, so JSON without this field keeps that
    /// port instead of 0.
    /// </summary>
    public int PortBase {
        get;
        init;
    } = Ports.Base;
    public string Base {
        get;
        init;
    } = "dalbedor";
    public string Utilisateur {
        get;
        init;
    } = "";
    public string MotDePasse {
        get;
        init;
    } = "";
    public string EmpreinteTls {
        get;
        init;
    } = "";
    public string CleServeur {
        get;
        init;
    } = "";
    public string Identifiant {
        get;
        init;
    } = "";
    public string Pin {
        get;
        init;
    } = "";
    public string ClePilote {
        get;
        init;
    } = "";
    public string PiloteId {
        get;
        init;
    } = "";
}

public static class Json {
    /// <summary>
    /// Case-insensitive matching lets camelCase or PascalCase names bind to these properties.
    /// WhenWritingNull drops null properties from the output, while empty-string defaults are still
    /// written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() {
      PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
