namespace DalbeDor.App.ViewModels;

/// <summary>Ligne d'un devis (fenêtre Devis & facturation).</summary>
public class DevisItem
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public string Patient { get; set; } = "";
    /// <summary>
    /// Amounts are stored as display text, so they cannot be summed or sorted as numbers. The empty
    /// defaults mean bindings never read null.
    /// </summary>
    public string Total { get; set; } = "";
    public string Statut { get; set; } = "";
}

/// <summary>Ligne d'un devis, affichée dans la grille des actes/produits.</summary>
public class LigneItem
{
    public int Id { get; set; }
    public string Libelle { get; set; } = "";
    public int Quantite { get; set; }
    public string PrixUnitaire { get; set; } = "";
    public string SousTotal { get; set; } = "";
}

/// <summary>Ligne de l'historique des règlements d'un devis.</summary>
public class PaiementItem
{
    public string Date { get; set; } = "";
    public string Montant { get; set; } = "";
    public string Moyen { get; set; } = "";
}
