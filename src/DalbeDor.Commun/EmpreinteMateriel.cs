using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DalbeDor.Commun;

/// <summary>
/// Empreinte de la machine, mesurée localement. Rien ne quitte le poste.
/// </summary>
public static class EmpreinteMateriel
{
    private const string SelHw = "DalbeDor-DZ-HW-2026";

    /// <summary>Préfixe de l'identifiant.</summary>
    public const string Prefixe = "DF";

    /// <summary>
    /// Callers get a copy, so the cached bytes cannot be changed from outside.
    /// </summary>
    public static byte[] Octets => (byte[])_octets.Value.Clone();

    /// <summary>Identifiant stable en texte.</summary>
    public static string MachineId => _machineId.Value;

    /// <summary>
    /// Computed once per process, so WMI is queried only once.
    /// </summary>
    private static readonly Lazy<byte[]> _octets = new(Calculer);
    private static readonly Lazy<string> _machineId = new(() => VersIdentifiant(_octets.Value));

    private static byte[] Calculer()
    {
        var carte = Wmi("Win32_ComputerSystemProduct", "UUID");
        var cpu = Wmi("Win32_Processor", "ProcessorId");
        var disque = WmiDisque();
        // 3 × 5 = 15 bytes in the order board, CPU, disk. Changing the order or the length changes
        // every identifier.
        return Hacher(carte).Concat(Hacher(cpu)).Concat(Hacher(disque)).ToArray();
    }

    /// <summary>15 octets → <c>DF-XXXX-XXXX-…</c>, groupes de 4 séparés par des tirets.</summary>
    public static string VersIdentifiant(byte[] empreinte)
    {
        var b32 = Base32.Encode(empreinte);
        // Rounds up: 24 Base32 characters give 6 groups, "DF-" followed by six blocks of 4.
        return Prefixe + "-" + string.Join("-", Enumerable.Range(0, (b32.Length + 3) / 4)
            .Select(i => b32.Substring(i * 4, Math.Min(4, b32.Length - i * 4))));
    }

    /// <summary>Texte saisi (tirets et espaces tolérés) → octets, ou null s'il n'y a pas assez de caractères.</summary>
    public static byte[]? DepuisIdentifiant(string identifiant)
    {
        var nu = identifiant.Trim().ToUpperInvariant();
        // The prefix is removed only when the dash follows it. Otherwise D and F would be decoded
        // as data.
        if (nu.StartsWith(Prefixe + "-"))
            nu = nu[(Prefixe.Length + 1)..];
        var octets = Base32.Decode(nu.Replace("-", ""));
        // Bytes past the 15th are ignored.
        return octets.Length >= 15 ? octets.Take(15).ToArray() : null;
    }

    /// <summary>Valeurs WMI courantes sur des cartes mères OEM où le numéro est illisible.</summary>
    private static readonly string[] ListeNoire =
    {
        "", "0", "NONE", "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "SYSTEM SERIAL NUMBER",
        "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "NOT SPECIFIED", "NOT APPLICABLE", "OEM", "SERNUM0", "0000000000",
    };

    private static byte[] Hacher(string valeur)
    {
        var netto = (valeur ?? "").Trim().ToUpperInvariant();
        // Placeholder values add five zero bytes, so the other parts still carry the identity.
        if (ListeNoire.Contains(netto))
            return new byte[5];    // neutre
        // Trimming and upper-casing make the same serial give the same bytes whatever its case or
        // spaces.
        return SHA256.HashData(Encoding.UTF8.GetBytes(SelHw + "|" + netto)).Take(5).ToArray();
    }

    private static string Wmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (var o in s.Get()) return o[prop]?.ToString() ?? "";
        }
        catch { /* WMI indisponible : l'empreinte reposera sur les autres composants */ }
        return "";
    }

    private static string WmiDisque()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT SerialNumber, MediaType FROM Win32_DiskDrive");
            foreach (var o in s.Get())
            {
                var media = o["MediaType"]?.ToString() ?? "";
                var serie = o["SerialNumber"]?.ToString()?.Trim() ?? "";
                // A fixed disk with a serial is preferred. Otherwise the first disk's serial is
                // used, even if empty, and the query runs again.
                if (media.Contains("Fixed", StringComparison.OrdinalIgnoreCase) && serie.Length > 0)
                    return serie;
            }
            foreach (var o in s.Get())
                return o["SerialNumber"]?.ToString()?.Trim() ?? "";
        }
        catch { }
        return "";
    }
}
