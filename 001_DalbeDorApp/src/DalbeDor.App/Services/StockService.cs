namespace DalbeDor.App.Services;

/// <summary>Compte rendu du décompte d'un modèle : combien a été prélevé ou ce qui fait défaut.</summary>
public sealed record ResultatStock(bool Effectue, string Message, string? NomArticle = null);
