using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;

namespace DalbeDor.App;

/// <summary>PREUVES VISUELLES : rendu fidèle des fenêtres et pages, par le même chemin de
/// rendu que l'application.</summary>
public partial class App
{
    /// <summary>Couverture de la page Facebook : fond sombre en dégradé, logo vectoriel,
    /// slogan, les quatre chiffres de confiance et les coordonnées de contact. La police de
    /// texte est « Segoe UI ».</summary>
    private static string GenererCouverture(string dossier)
    {
        Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        Directory.CreateDirectory(dossier);

        var fondHaut = C("#12141F");
        var fondBas  = C("#232B40");
        var or       = C("#C6A15B");
        var orPal    = C("#D9B978");
        var gris     = C("#9AA2B6");
        var police = new FontFamily("Segoe UI");

        FormattedText Texte(string texte, double taille, Color couleur, FontWeight poids, double largeurMax = 0)
        {
            // A pixels-per-dip value of 1.0 lays the text out as at 96 DPI, which matches the
            // 96-DPI bitmap below.
            var ft = new FormattedText(texte, CultureInfo.GetCultureInfo("fr-FR"), FlowDirection.LeftToRight,
                new Typeface(police, FontStyles.Normal, poids, FontStretches.Normal), taille, new SolidColorBrush(couleur), 1.0);
            // The width limit is set only when it is positive. With the default 0 the text stays
            // on one line.
            if (largeurMax > 0) ft.MaxTextWidth = largeurMax;
            return ft;
        }

        var visuel = new DrawingVisual();
        using (var ctx = visuel.RenderOpen())
        {
            // Fond : dégradé sombre, halo doré et arcs concentriques en haut à droite.
            ctx.DrawRectangle(new LinearGradientBrush(fondHaut,fondBas,25), null, new Rect(0,0,1640,856));
            // The gold halo goes from alpha 58 at the centre to fully transparent at the edge.
            var lueur = new RadialGradientBrush(Color.FromArgb(58,or.R,or.G,or.B),Color.FromArgb(0,or.R,or.G,or.B));
            ctx.DrawEllipse(lueur,null,new System.Windows.Point(1430,120),520,420);
            var arc = new Pen(new SolidColorBrush(Color.FromArgb(52,or.R,or.G,or.B)),1.4);
            // Draws four arcs with radii 250, 310, 370 and 430. Their centre is above the top edge
            // (y -40), so only their lower parts show.
            for (int d=250;d<=430;d+=60) ctx.DrawEllipse(null,arc,new System.Windows.Point(1520,-40),d,d);

            // Logo : la dent vectorielle, mesurée sur son enveloppe puis mise à 74 px de haut.
            const string formeLogo = "M32,5 C21,5 13,11 11,23 C10,32 12,42 16,51 C18,56 20,60 23,60 "+
                "C26,60 26,53 27,47 C28,42 29,40 32,40 C35,40 36,42 37,47 C38,53 38,60 41,60 "+
                "C44,60 46,56 48,51 C52,42 54,32 53,23 C51,11 43,5 32,5 Z";
            var forme = Geometry.Parse(formeLogo);
            Rect e = forme.Bounds;
            // Scales the path height to 74 px. The path runs from y 5 to y 60, so the factor is
            // 74/55, about 1.35.
            double facteurLogo = 74.0/e.Height;
            var deplace = new TransformGroup();
            // The order matters: move the bounds to the origin, then scale, then place. This way
            // the (112,84) offset is in canvas pixels and is not scaled.
            deplace.Children.Add(new TranslateTransform(-e.X,-e.Y));
            deplace.Children.Add(new ScaleTransform(facteurLogo,facteurLogo));
            deplace.Children.Add(new TranslateTransform(112,84));      // haut (112,84) 74x74
            ctx.PushTransform(deplace);
            ctx.DrawGeometry(new SolidColorBrush(or),null,forme);
            // Pop removes the logo transform so the text drawn next is not scaled.
            ctx.Pop();
            ctx.DrawText(Texte("DALBEDOR",38,Colors.White,FontWeights.Bold),new System.Windows.Point(205,100));
            ctx.DrawText(Texte("Logiciel de cabinet dentaire · Algérie",19,gris,FontWeights.Normal),new System.Windows.Point(207,146));

            // Slogan sur deux lignes.
            ctx.DrawText(Texte("Tout votre cabinet.",74,Colors.White,FontWeights.Bold),new System.Windows.Point(108,300));
            ctx.DrawText(Texte("Un seul logiciel.",74,orPal,FontWeights.Bold),new System.Windows.Point(108,392));
            ctx.DrawRectangle(new SolidColorBrush(or),null,new Rect(112,508,96,4));
            ctx.DrawText(Texte("Agenda · Patients · Odontogramme · Devis · Ordonnances",24,gris,FontWeights.Normal),new System.Windows.Point(110,546));
            ctx.DrawText(Texte("Laboratoire · Stock · Caisse · Statistiques",24,gris,FontWeights.Normal),new System.Windows.Point(110,582));

            // Les quatre chiffres, en colonne à droite.
            (string chiffre,string desc)[] chiffres={
                ("12 000 DA","une seule fois, à vie"),
                ("3 postes","compris dans la licence"),
                ("100 %","hors-ligne, sans abonnement"),
                ("3 jours","d'essai, toutes fonctions")};
            // Rows start at y 224 and step by 112 (224, 336, 448, 560). Each description sits 54
            // px below its figure.
            double cy=224;
            foreach (var (chiffre,desc) in chiffres)
            {
                ctx.DrawRectangle(new SolidColorBrush(or),null,new Rect(1058,cy+6,3,46));
                ctx.DrawText(Texte(chiffre,42,orPal,FontWeights.Bold),new System.Windows.Point(1086,cy));
                ctx.DrawText(Texte(desc,20,gris,FontWeights.Normal),new System.Windows.Point(1088,cy+54));
                cy+=112;
            }
            var wa  = Texte("WhatsApp 0555 12 34 56",26,Colors.White,FontWeights.SemiBold);
            // Right-aligns the contact lines on x 1528 by subtracting each line's measured width.
            ctx.DrawText(wa,new System.Windows.Point(1528-wa.Width,748));
            var web = Texte("cabinet-logiciel.example",22,gris,FontWeights.Normal);
            ctx.DrawText(web,new System.Windows.Point(1528-web.Width,786));
        }
        // The size and 96 DPI match the 1640x856 drawing coordinates, so one drawing unit equals
        // one pixel.
        var bmp=new RenderTargetBitmap(1640,856,96,96,PixelFormats.Pbgra32); bmp.Render(visuel);
        var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        string cheminFB=Path.Combine(dossier,"facebook-couverture-1640x856.png");
        using (var f=File.Create(cheminFB)) enc.Save(f);
        // The size is shown in KB by integer division, so anything under 1024 bytes shows as 0.
        return $"OK  {cheminFB}  ({new FileInfo(cheminFB).Length/1024} Ko, 1640x856)";
    }

    /// <summary>Rendu d'un élément de l'interface vers un fichier PNG.</summary>
    private static string Rendre(FrameworkElement element, string chemin, double echelle = 2.0)
    {
        // Dimensions affichées de l'élément, avec repli sur la taille mesurée (DesiredSize)
        // quand l'élément n'a pas encore été disposé à l'écran.
        double largeur=element.ActualWidth>0?element.ActualWidth:element.DesiredSize.Width;
        double hauteur=element.ActualHeight>0?element.ActualHeight:element.DesiredSize.Height;
        // Pixel size is DIP size times the scale. For example, 1440 DIPs at 2.5 gives 3600 px. The
        // DPI is scaled by the same factor, so drawing in DIPs fills the larger bitmap.
        int l=(int)Math.Round(largeur*echelle), h=(int)Math.Round(hauteur*echelle);
        // An element with no size gives 0 pixels here, and RenderTargetBitmap rejects that with an
        // exception that the callers catch.
        var bmp=new RenderTargetBitmap(l,h,96*echelle,96*echelle,PixelFormats.Pbgra32);
        var v=new DrawingVisual();
        using (var ctx=v.RenderOpen())
        {
            // Fond blanc sous le contenu, pour que les zones transparentes restent lisibles.
            ctx.DrawRectangle(Brushes.White, null, new Rect(0,0,largeur,hauteur));
            // Stretch.None paints the element at its own size instead of stretching it to fill the
            // rectangle.
            ctx.DrawRectangle(new VisualBrush(element){Stretch=Stretch.None}, null,
                new Rect(0,0,largeur,hauteur));
        }
        bmp.Render(v);
        var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using (var f=File.Create(chemin)) enc.Save(f);
        return $"{l}x{h}";
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first element with that name, or
    /// null. Only elements already realised in the visual tree can be found.
    /// </summary>
    private static FrameworkElement Trouver(DependencyObject racine, string nom)
    {
        if (racine is FrameworkElement fe && fe.Name==nom) return fe;
        int n=System.Windows.Media.VisualTreeHelper.GetChildrenCount(racine);
        for (int i=0;i<n;i++)
        {
            var r=Trouver(System.Windows.Media.VisualTreeHelper.GetChild(racine,i),nom);
            if (r!=null) return r;
        }
        return null;
    }

    /// <summary>Sélectionne la première fiche d'un modèle de vue quelconque, sans connaître
    /// son type : on parcourt ses propriétés, on retient la première collection dont les
    /// éléments acceptent sa propriété Selection. Aucun nom de liste n'est écrit en dur.
    /// Cherche d'abord un élément dont le texte contient un motif, et retombe sur le
    /// premier élément sinon.</summary>
    private static void SelectionnerPremiereFiche(object vm, string recherche=null)
    {
        if (vm==null) return;
        var pSel=vm.GetType().GetProperty("Selection");
        if (pSel==null) return;
        // Without a search pattern, an existing selection is kept as it is.
        if (recherche==null && pSel.GetValue(vm)!=null) return;
        foreach (var p in vm.GetType().GetProperties())
        {
            if (!typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType)) continue;
            // A string is itself an enumerable of characters, so string properties are skipped.
            if (p.PropertyType==typeof(string)) continue;
            if (p.GetValue(vm) is not System.Collections.IEnumerable coll) continue;
            object premiere=null;
            foreach (var o in coll)
            {
                // Only items that fit the type of Selection count. Null items are skipped.
                if (o==null || !pSel.PropertyType.IsInstanceOfType(o)) continue;
                premiere??=o;
                // The pattern is tried first on ToString, then on NomComplet, then on Nom.
                if (recherche!=null && !(o.ToString()??"").Contains(recherche,StringComparison.OrdinalIgnoreCase))
                {
                    // On cherche le motif dans le nom, qui est le texte affiché.
                    var nom=o.GetType().GetProperty("NomComplet")?.GetValue(o)?.ToString()
                           ?? o.GetType().GetProperty("Nom")?.GetValue(o)?.ToString() ?? "";
                    if (!nom.Contains(recherche,StringComparison.OrdinalIgnoreCase)) continue;
                }
                pSel.SetValue(vm,o);
                return;
            }
            // The fallback applies within the first collection that has compatible items. Later
            // collections are never searched for the pattern.
            if (premiere!=null) { pSel.SetValue(vm,premiere); return; }
        }
    }

    /// <summary>Prépare la base : une base jetable est initialisée sur place ; sinon on
    /// vérifie que ce poste et la base sont à la même version.</summary>
    private string PreparerBase(IDbContextFactory<DalbeDorDbContext> factory)
    {
        using (var db=factory.CreateDbContext())
        {
            // A disposable database is initialised in place and skips the version check. A null
            // return means there is no gap.
            if (_baseJetable!=null)
            {
                DbInitializer.InitialiserServeur(db,true,false);
                return null;
            }
            return EcartVersion(db);
        }
    }

    /// <summary>Compare les migrations connues de ce poste à celles appliquées sur la base.
    /// Renvoie null si elles concordent, sinon le message à montrer.</summary>
    public static string EcartVersion(DalbeDorDbContext db)
    {
        var connues=db.Database.GetMigrations().ToList();
        var appliquees=db.Database.GetAppliedMigrations().ToList();
        // No applied migrations means the principal PC has not created the schema yet.
        if (appliquees.Count==0)
            return "Le PC principal n'a pas encore préparé la base du cabinet. Patientez une minute, puis relancez DalbeDor.";
        // If migrations are applied that this station does not know, the database is newer. This
        // check comes first, so it wins when both sides differ.
        if (appliquees.Except(connues).Any())
            return "Le PC principal utilise une version plus récente de DalbeDor.\n\nMettez à jour ce poste avec le même installateur, puis relancez.";
        // If this station knows migrations the database lacks, this station is newer.
        if (connues.Except(appliquees).Any())
            return "Ce poste a une version plus récente que le PC principal.\n\nMettez d'abord à jour DalbeDor sur le PC principal, puis relancez ce poste.";
        return null;
    }

    private static IDbContextFactory<DalbeDorDbContext> FabriqueDe(ConfigServeur c)
    {
        var options=new DbContextOptionsBuilder<DalbeDorDbContext>().UseNpgsql(c.CreerSource(null)).Options;
        // 1024 is the maximum number of contexts kept in the pool.
        return new PooledDbContextFactory<DalbeDorDbContext>(options,1024);
    }

    private static object Scalaire(ConfigServeur c, string sql)
    {
        // Each call builds its own data source and connection and disposes them before returning.
        using (NpgsqlDataSource source=c.CreerSource(null))
        using (NpgsqlConnection cnx=source.OpenConnection())
        using (NpgsqlCommand cmd=cnx.CreateCommand())
        {
            cmd.CommandText=sql;
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>Vrai si le serveur refuse la requête faute de droits (SQLSTATE 42501).</summary>
    private static bool Refusee(ConfigServeur c, string sql)
    {
        try
        {
            Scalaire(c,sql);
            return false;
        }
        catch (PostgresException e) when (e.SqlState=="42501")
        {
            // Only SQLSTATE 42501 counts as a refusal. Any other error goes back to the caller.
            return true;
        }
    }

    private static string Verdict(bool ok, string siNon = "ECHEC") => ok ? "OK" : siNon;

    /// <summary>SIMULATION de l'appairage d'un second poste, de bout en bout : le poste
    /// retrouve le PC principal, envoie sa demande, l'accord passe par le chemin normal
    /// de DemandesAccesWindow (placée hors écran), puis le poste lit l'état et reçoit
    /// ses identifiants.</summary>
    private (ConfigServeur serveur, string detail) AppairerPosteSimule(string machineId, string nom,
        string dossier, IDbContextFactory<DalbeDorDbContext> fabPilote)
    {
        // 1. Le poste retrouve le cabinet de lui-même, grâce à son annonce.
        var client=new ClientAppairage(machineId,Path.Combine(dossier,machineId+".key"));
        // The search covers the loopback address only. A null result ends the pairing before any
        // request is sent.
        client.Cabinet=ClientAppairage.Chercher(new[]{IPAddress.Loopback},2).FirstOrDefault();
        if (client.Cabinet==null) return (null,"PC principal introuvable");

        // 2. Envoi de la demande — c'est le code de production, pas simulé.
        var recu=client.Demander(nom,2);
        // Only the "attente" state lets the pairing go on. Any other state is returned with its
        // reason.
        if (recu.Etat!="attente") return (null,recu.Etat+" : "+recu.Motif);

        // 3. Le chemin NORMAL d'accord : la fenêtre en vrai et AccorderAcces, le même
        //    travail que le clic exécute — la fenêtre est placée HORS ÉCRAN. On choisit
        //    la demande et on remplit les champs dans la FENÊTRE, comme un utilisateur.
        var fenetre=new DemandesAccesWindow(fabPilote,null){Left=-4000,Top=-4000,ShowInTaskbar=false};
        fenetre.Show();
        // An empty call at Loaded priority lets the window finish loading, so the named controls
        // and the request list are filled in.
        fenetre.Dispatcher.Invoke(()=>{},DispatcherPriority.Loaded);
        var lst=(System.Windows.Controls.ListBox)fenetre.FindName("LstDemandes");
        // First throws if no pending request matches this machine.
        lst.SelectedItem=lst.Items.Cast<DemandeAcces>().First(d=>d.IdPoste==machineId);
        fenetre.Dispatcher.Invoke(()=>{},DispatcherPriority.Loaded); // le temps que la sélection s'applique
        ((System.Windows.Controls.TextBox)fenetre.FindName("TxtIdentifiant")).Text=nom;
        ((System.Windows.Controls.TextBox)fenetre.FindName("TxtPin")).Text="5719";
        var (okAccord, diagAccord) = fenetre.AccorderAcces();
        fenetre.Close();
        if (!okAccord) return (null,"accord refusé : "+diagAccord);

        // 4. Le poste lit l'état et reçoit.
        var etat=client.Etat();
        if (etat.Etat!="accordee") return (null,"etat "+etat.Etat+" : "+etat.Motif);
        var (config,identifiant,pin)=client.Recevoir(etat);
        // Confirmer runs only after Recevoir has produced the configuration.
        client.Confirmer();
        return (config,identifiant+"/"+pin);
    }
}
