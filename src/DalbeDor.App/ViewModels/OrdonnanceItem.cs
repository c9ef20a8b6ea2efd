namespace DalbeDor.App.ViewModels;

/// <summary>Une ordonnance de la liste (fenêtre Ordonnances).</summary>
public class OrdonnanceItem
{
    public int Id { get; set; }
    /// <summary>
    /// Display strings; NbLignes is the number of prescriptions on the prescription.
    /// </summary>
    public string Numero { get; set; } = "";
    public string Patient { get; set; } = "";
    public string Date { get; set; } = "";
    public int NbLignes { get; set; }
}

/// <summary>Une prescription de l'ordonnance sélectionnée.</summary>
public class LigneOrdonnanceItem
{
    public int Id { get; set; }
    public string Medicament { get; set; } = "";
    public string Posologie { get; set; } = "";
    public string Duree { get; set; } = "";
}
