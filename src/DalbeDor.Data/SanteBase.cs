namespace DalbeDor.Data;

/// <summary>Santé des anciennes bases SQLite v1.4.</summary>
public static class SanteBase
{
    /// <summary>Dossier des sauvegardes automatiques (dalbedor-*.db) d'une base v1.4 : « Sauvegardes » à côté d'elle.</summary>
    public static string DossierSauvegardes(string cheminBase)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cheminBase))!, "Sauvegardes");
}
