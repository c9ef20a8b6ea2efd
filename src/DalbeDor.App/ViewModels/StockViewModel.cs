/*
 * View model for a stock screen. It keeps an alphabetical article list with low-stock flags, the
 * alert count and the total stock value, plus a detail pane with the selected article's 30 latest
 * movements. Selecting an item stores its id in _articleId and loads the detail. Creating an
 * article or recording an entry or exit writes the change, then Refresh rebuilds the list and the
 * detail. Each load or write opens its own short-lived context from the factory.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class StockViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;
    private readonly AuditService _audit;
    private readonly StockService _stock;

    public StockViewModel(IDbContextFactory<DalbeDorDbContext> factory, SessionService session,
        AuditService audit, StockService stock)
    { _factory = factory; _session = session; _audit = audit; _stock = stock; }

    [ObservableProperty] private ObservableCollection<ArticleItem> articles = new();
    [ObservableProperty] private ArticleItem? selection;
    [ObservableProperty] private string valeurStockTotal = "0 DA";
    [ObservableProperty] private int nbAlertes;

    [ObservableProperty] private string nouveauNom = "";
    [ObservableProperty] private string nouvelleCategorie = "";
    [ObservableProperty] private string nouvelleUnite = "unité";
    [ObservableProperty] private string nouveauSeuil = "5";
    [ObservableProperty] private string nouveauPrix = "0";
    [ObservableProperty] private string messageCreation = "";

    // ---- Détail ----
    [ObservableProperty] private bool detailVisible;
    [ObservableProperty] private string detailNom = "";
    [ObservableProperty] private string detailInfos = "";
    [ObservableProperty] private string detailStock = "";
    [ObservableProperty] private string detailValeur = "";
    [ObservableProperty] private ObservableCollection<MouvementItem> mouvements = new();

    [ObservableProperty] private string mvtQuantite = "1";
    [ObservableProperty] private string mvtNote = "";
    [ObservableProperty] private string messageMouvement = "";

    /// <summary>
    /// Id of the article shown in the detail pane, kept apart from Selection so it survives list
    /// rebuilds; null when nothing is selected.
    /// </summary>
    private int? _articleId;

    /// <summary>
    /// Rebuilds the list, then reloads the detail pane only if an article is still selected.
    /// </summary>
    public void Load()
    {
        using var db = _factory.CreateDbContext();
        ChargerListe(db);
        if (_articleId.HasValue) ChargerDetail(_articleId.Value);
    }

    private void ChargerListe(DalbeDorDbContext db)
    {
        // Copied before Articles is replaced, because a Selection change to null in between would
        // reset _articleId through OnSelectionChanged.
        var idSelectionne = _articleId;
        var list = db.Articles.OrderBy(a => a.Nom).ToList();
        Articles = new ObservableCollection<ArticleItem>(list.Select(a => new ArticleItem
        {
            Id = a.Id,
            Nom = a.Nom,
            Categorie = a.Categorie ?? "",
            Stock = $"{a.QuantiteStock:0.##} {a.Unite}",
            Seuil = $"{a.SeuilAlerte:0.##}",
            EstBas = a.QuantiteStock <= a.SeuilAlerte,
            Statut = a.QuantiteStock <= a.SeuilAlerte ? "⚠ BAS" : "OK",
        }));
        // An article is low when its quantity is at or below its threshold, so 5 in stock with a
        // threshold of 5 counts. This is the same test as EstBas.
        NbAlertes = list.Count(a => a.QuantiteStock <= a.SeuilAlerte);
        // Sum of quantity × purchase price over all articles: 3 × 250 + 2 × 100 gives "950 DA".
        ValeurStockTotal = $"{list.Sum(a => a.QuantiteStock * a.PrixAchat):N0} DA";

        if (idSelectionne.HasValue)
            Selection = Articles.FirstOrDefault(x => x.Id == idSelectionne.Value);
    }

    partial void OnSelectionChanged(ArticleItem? value)
    {
        // Forgetting the id stops Load and Refresh from reloading a detail pane that is no longer
        // wanted.
        if (value is null) { DetailVisible = false; _articleId = null; return; }
        _articleId = value.Id;
        ChargerDetail(value.Id);
    }

    private void ChargerDetail(int id)
    {
        using var db = _factory.CreateDbContext();
        var a = db.Articles.FirstOrDefault(x => x.Id == id);
        // No article has this id: the pane is hidden, but _articleId is left as it was.
        if (a is null) { DetailVisible = false; return; }
        DetailVisible = true;
        DetailNom = a.Nom;
        DetailInfos = string.IsNullOrWhiteSpace(a.Categorie)
            ? $"Prix d'achat : {a.PrixAchat:N0} DA / {a.Unite} · Seuil d'alerte : {a.SeuilAlerte:0.##}"
            : $"{a.Categorie} · Prix d'achat : {a.PrixAchat:N0} DA / {a.Unite} · Seuil d'alerte : {a.SeuilAlerte:0.##}";
        DetailStock = $"{a.QuantiteStock:0.##} {a.Unite}";
        DetailValeur = $"{a.QuantiteStock * a.PrixAchat:N0} DA";

        // Only the 30 most recent movements, newest first.
        var mvts = db.MouvementsStock.Where(m => m.ArticleId == id)
            .OrderByDescending(m => m.Date).Take(30).ToList();
        Mouvements = new ObservableCollection<MouvementItem>(mvts.Select(m => new MouvementItem
        {
            Date = m.Date.ToString("dd/MM/yyyy HH:mm"),
            Type = m.Type == DalbeDor.Domain.Enums.TypeMouvement.Entree ? "⬆ Entrée" : "⬇ Sortie",
            Quantite = $"{m.Quantite:0.##}",
            Note = m.Note ?? "",
        }));
    }

    private void Refresh()
    {
        using (var db = _factory.CreateDbContext()) ChargerListe(db);
        if (_articleId.HasValue)
        {
            ChargerDetail(_articleId.Value);
            // Points Selection at the matching item of the rebuilt list; a missing id yields null,
            // which hides the pane.
            Selection = Articles.FirstOrDefault(x => x.Id == _articleId.Value);
        }
    }

    /// <summary>
    /// A comma is taken as the decimal point, so "12,5" parses as 12.5. The text "1,234.5" becomes
    /// "1.234.5" and fails.
    /// </summary>
    private static bool ParseDecimal(string s, out decimal d)
        => decimal.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d);

    [RelayCommand]
    private void AjouterArticle()
    {
        if (string.IsNullOrWhiteSpace(NouveauNom))
        { MessageCreation = "⚠ Saisissez le nom de l'article."; return; }
        // Un champ laissé vide vaut 0 ; une saisie illisible n'est pas remplacée en silence.
        if ((!ParseDecimal(NouveauSeuil, out var seuil) && !string.IsNullOrWhiteSpace(NouveauSeuil))
            || (!ParseDecimal(NouveauPrix, out var prix) && !string.IsNullOrWhiteSpace(NouveauPrix)))
        { MessageCreation = "⚠ Seuil d'alerte ou prix d'achat invalide."; return; }
        // Past the check, an empty field has left seuil or prix at 0, since TryParse outputs 0 on
        // failure.
        int id;
        using (var db = _factory.CreateDbContext())
        {
            var a = new Article
            {
                Nom = NouveauNom.Trim(),
                Categorie = string.IsNullOrWhiteSpace(NouvelleCategorie) ? null : NouvelleCategorie.Trim(),
                Unite = string.IsNullOrWhiteSpace(NouvelleUnite) ? "unité" : NouvelleUnite.Trim(),
                SeuilAlerte = Math.Max(0, seuil),
                PrixAchat = Math.Max(0, prix),
                QuantiteStock = 0,
            };
            // The Id is read after SaveChanges, which fills in the store-generated key.
            db.Articles.Add(a); db.SaveChanges(); id = a.Id;
        }
        // Unit, threshold and price inputs are kept for the next article; only name and category
        // are cleared.
        NouveauNom = ""; NouvelleCategorie = "";
        MessageCreation = "✓ Article créé — enregistrez une entrée de stock.";
        Refresh();
        // Selecting the new article sets _articleId and opens its detail, so the next stock entry
        // applies to it.
        Selection = Articles.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Shared by Entree and Sortie. StockService decides whether the movement is done, and its
    /// message is shown either way. Only on success is it audited, the inputs reset and the screen
    /// reloaded.
    /// </summary>
    private void AjouterMouvement(DalbeDor.Domain.Enums.TypeMouvement type)
    {
        if (_articleId is null) { MessageMouvement = "⚠ Sélectionnez un article."; return; }
        // Zero or negative quantities are rejected; "0,5" is accepted as 0.5.
        if (!ParseDecimal(MvtQuantite, out var q) || q <= 0) { MessageMouvement = "⚠ Quantité invalide."; return; }
        var r = _stock.Mouvement(_articleId.Value, type, q, MvtNote);
        MessageMouvement = r.Message;
        if (!r.Effectue) return;
        _audit.Log(type == DalbeDor.Domain.Enums.TypeMouvement.Entree ? "Entrée stock" : "Sortie stock",
            $"{q:0.##} × {r.NomArticle}");
        MvtQuantite = "1"; MvtNote = "";
        Refresh();
    }

    [RelayCommand] private void Entree() => AjouterMouvement(DalbeDor.Domain.Enums.TypeMouvement.Entree);
    [RelayCommand] private void Sortie() => AjouterMouvement(DalbeDor.Domain.Enums.TypeMouvement.Sortie);

    /// <summary>
    /// Exposes the session's answer for the "finances" permission to the view.
    /// </summary>
    public bool PeutFinances => _session.Peut("finances");
}
