/*
 * Records stock movements on articles. It handles single manual entries or exits, and the bulk
 * consumption of supplies tied to a quote's acts through their kits. Each operation opens its own
 * short-lived context from the factory and saves once at the end. Each runs inside
 * Concurrence.Reessayer with 25 as its second argument. Missing records and shortages are reported
 * as ResultatStock messages, not as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;

namespace DalbeDor.App.Services;

/// <summary>Compte rendu du décompte d'un modèle : combien a été prélevé ou ce qui fait défaut.</summary>
public sealed record ResultatStock(bool Effectue, string Message, string? NomArticle = null);

public class StockService
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    public StockService(IDbContextFactory<DalbeDorDbContext> factory) => _factory = factory;

    public ResultatStock Mouvement(int articleId, TypeMouvement type, decimal quantite, string note) =>
        Concurrence.Reessayer(() =>
        {
            using var db = _factory.CreateDbContext();
            var article = db.Articles.Find(articleId);
            if (article == null)
                return new ResultatStock(false, "⚠ Article introuvable (supprimé depuis un autre poste ?).", null);
            // A manual exit larger than the stock is refused outright, while DecompterDevis takes
            // whatever is available. An exit equal to the stock is allowed and leaves zero.
            if (type == TypeMouvement.Sortie && quantite > article.QuantiteStock)
                return new ResultatStock(false, $"⚠ Stock insuffisant ({article.QuantiteStock:0.##} {article.Unite} disponibles).", null);
            // Any type other than Entree subtracts the quantity.
            article.QuantiteStock += type == TypeMouvement.Entree ? quantite : -quantite;
            db.MouvementsStock.Add(new MouvementStock
            {
                ArticleId = article.Id, Type = type, Quantite = quantite,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(), Date = DateTime.Now,
            });
            db.SaveChanges();
            return new ResultatStock(true,
                type == TypeMouvement.Entree ? $"✓ Entrée de {quantite:0.##} enregistrée." : $"✓ Sortie de {quantite:0.##} enregistrée.",
                article.Nom);
        }, 25);

    /// <summary>Décompte les consommables d'un devis du stock via les kits d'actes.</summary>
    public ResultatStock DecompterDevis(int devisId) =>
        Concurrence.Reessayer(() =>
        {
            using var db = _factory.CreateDbContext();
            var devis = db.Devis.Include(x => x.Lignes).FirstOrDefault(x => x.Id == devisId);
            if (devis == null)
                return new ResultatStock(false, "⚠ Devis introuvable.", null);
            // The flag set before saving stops a second call from decrementing the same quote
            // twice.
            if (devis.StockConsomme)
                return new ResultatStock(false, "⚠ Stock déjà décompté pour ce devis.", null);

            // Lines without an act are ignored. Distinct ids keep the kit query to one entry per
            // act.
            var acteIds = devis.Lignes.Where(l => l.ActeId != null).Select(l => l.ActeId!.Value).Distinct().ToList();
            var kits = db.KitsActe.Where(k => acteIds.Contains(k.ActeId)).ToList();
            if (!kits.Any())
                return new ResultatStock(false, "Aucun kit défini pour les actes de ce devis (voir Paramètres).", null);

            var manquants = new List<string>();
            // The loop runs over lines, not distinct acts, so an act that appears on two lines
            // consumes its kit twice.
            foreach (var ligne in devis.Lignes.Where(l => l.ActeId != null))
            foreach (var k in kits.Where(k => k.ActeId == ligne.ActeId))
            {
                // On later passes Find returns the article already tracked by this context, so
                // decrements from earlier lines count against the remaining stock.
                var article = db.Articles.Find(k.ArticleId);
                if (article == null) continue;
                var besoin = k.Quantite * ligne.Quantite;
                // Example: a kit quantity of 2 on a line of 3 needs 6. With 4 in stock, 4 is taken
                // and the article is listed as short. With -1 in stock, Max gives 0 and nothing is
                // taken.
                var prelever = Math.Min(besoin, Math.Max(0m, article.QuantiteStock));
                if (prelever < besoin) manquants.Add(article.Nom);
                // When stock is zero or negative no movement is recorded, but the article has
                // already been listed as short.
                if (prelever <= 0) continue;
                article.QuantiteStock -= prelever;
                db.MouvementsStock.Add(new MouvementStock
                {
                    ArticleId = article.Id, Type = TypeMouvement.Sortie,
                    Quantite = prelever, Note = $"Conso devis D-{devis.Id:0000}", Date = DateTime.Now,
                });
            }

            // The flag is set even when some articles were short, so a partial deduction is never
            // repeated.
            devis.StockConsomme = true;
            db.SaveChanges();
            // Distinct removes names that appear on several lines or kits.
            return new ResultatStock(true,
                manquants.Any()
                    ? "✓ Stock décompté — insuffisant pour : " + string.Join(", ", manquants.Distinct())
                    : "✓ Consommables décomptés du stock.", null);
        }, 25);
}
