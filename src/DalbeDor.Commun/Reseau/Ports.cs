namespace DalbeDor.Commun;

/// <summary>
/// Ports réseau — propres à DalbeDor pour ne pas entrer en conflit avec une
/// installation Pro existante sur le même poste (5432/9600-9603).
/// </summary>
public static class Ports
{
    /// <summary>
    /// Constant: unlike the other ports, it is never shifted by Decalage.
    /// </summary>
    public const int Base = 5433;
    /// <summary>Fichiers par HTTP : images, sauvegardes, kiosque.</summary>
    public static int Appairage => 5434 + Decalage;
    /// <summary>Découverte réseau : les postes cherchent un cabinet déjà installé
    /// sans adresse écrite en dur dans les fichiers de configuration.</summary>
    public static int Decouverte => 45655 + Decalage;
    /// <summary>Tablette partagée : un PC supplémentaire affiche la salle
    /// d'attente en plein écran.</summary>
    public static int Kiosque => 5080 + Decalage;

    /// <summary>Décalage des ports d'un cabinet de test, borné à 10 000 (exclu).
    /// Il déplace tous les ports du cabinet temporaire.</summary>
    public static int Decalage { get; private set; }

    /// <summary>
    /// Only the first "--decalage-ports" is read. A missing, non-numeric or out-of-range value
    /// leaves Decalage at 0. Example: 100 gives Appairage 5534, Decouverte 45755 and Kiosque 5180.
    /// The computed ports follow a later change, but values already copied, such as AnnonceCabinet
    /// defaults, do not.
    /// </summary>
    public static void DecalerPourTests(string[] args)
    {
        int i = Array.IndexOf(args, "--decalage-ports");
        if (i >= 0 && i + 1 < args.Length
            && int.TryParse(args[i + 1], out int decalage)
            && decalage > 0 && decalage < 10000)
            Decalage = decalage;
    }
}
