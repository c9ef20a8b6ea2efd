using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalbeDor.Commun;

namespace DalbeDor.App.Services;

/// <summary>
/// Logo du cabinet, propre à ce poste : %LocalAppData%\DalbeDor\logo-cabinet.png
/// (le nom que reprend ConversionV14). Seul <see cref="Image"/> touche à WPF.
/// </summary>
public class LogoService
{
    /// <summary>5 Mo : au-delà, ce n'est plus un logo.</summary>
    public const long TailleMax = 5 * 1024 * 1024;
    /// <summary>
    /// Compared against the lowercased extension, so ".PNG" is accepted.
    /// </summary>
    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp" };
    private readonly string _chemin;

    public LogoService()
        : this(Path.Combine(Chemins.Data, "logo-cabinet.png")) { }

    /// <summary>Fichier imposé (tests).</summary>
    internal LogoService(string chemin) => _chemin = chemin;

    /// <summary>Le logo pour l'écran, relu à chaque appel ; null sans logo.</summary>
    public ImageSource? Image
    {
        get
        {
            // The file is reread on every access, so an import or deletion shows up without any
            // cache to reset.
            var octets = Octets();
            if (octets is null) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream is no longer needed.
                // Freeze then makes the image usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(octets);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; } // fichier abîmé : comme sans logo
        }
    }

    /// <summary>Copie une image PNG, JPEG ou BMP comme logo du cabinet.</summary>
    public (bool ok, string message) Importer(string cheminFichier)
    {
        try
        {
            // Extension and size are checked before reading, so a file over 5 MB is never loaded
            // into memory.
            if (!Extensions.Contains(Path.GetExtension(cheminFichier).ToLowerInvariant()))
                return (false, "⚠ Format non pris en charge : choisissez une image PNG, JPEG ou BMP.");
            var info = new FileInfo(cheminFichier);
            if (!info.Exists) return (false, "⚠ Fichier introuvable.");
            if (info.Length > TailleMax) return (false, "⚠ Image trop lourde : 5 Mo au plus.");
            var octets = File.ReadAllBytes(cheminFichier);
            // The content is checked too, because a renamed file would pass the extension test.
            if (!EstImage(octets))
                return (false, "⚠ Ce fichier n'est pas une image PNG, JPEG ou BMP valide.");

            Cles.EcrireNeuf(_chemin, octets); // l'ancien logo ou le nouveau, jamais un fichier à moitié écrit
            return (true, "✓ Logo du cabinet enregistré : il figure désormais sur les documents PDF.");
        }
        catch (Exception ex) { return (false, "⚠ Logo non enregistré : " + ex.Message); }
    }

    /// <summary>Reconnaît l'image par ses premiers octets, pas par son extension.</summary>
    private static bool EstImage(byte[] o) =>
        (o.Length > 8 && o[0] == 0x89 && o[1] == 0x50 && o[2] == 0x4E && o[3] == 0x47
            && o[4] == 0x0D && o[5] == 0x0A && o[6] == 0x1A && o[7] == 0x0A)      // PNG
        || (o.Length > 3 && o[0] == 0xFF && o[1] == 0xD8 && o[2] == 0xFF)       // JPEG
        || (o.Length > 26 && o[0] == (byte)'B' && o[1] == (byte)'M');            // BMP

    public void Supprimer()
    {
        if (File.Exists(_chemin)) File.Delete(_chemin);
    }

    /// <summary>Octets du logo, ou null sans logo.</summary>
    public byte[]? Octets()
    {
        // Read errors count as no logo. Any other exception goes up to the caller.
        try { return File.Exists(_chemin) ? File.ReadAllBytes(_chemin) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Filigrane des PDF : le logo lui-même (aucun traitement d'image ici), ou null.</summary>
    public byte[]? Filigrane() => Octets();
}
