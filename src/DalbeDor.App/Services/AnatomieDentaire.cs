using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DalbeDor.App.Services;

/// <summary>
/// Forme anatomique de chaque dent (contour vu de face), exprimée en tracé SVG.
///
/// Chaque mâchoire (haut et bas) comporte ses cinq types de dents (incisive centrale, incisive
/// latérale, canine, prémolaire, molaire) ; le bas se distingue par sa couronne plus étroite.
/// </summary>
public static class AnatomieDentaire
{
    /// <summary>
    /// Keyed by the path text, so every tooth number that maps to the same outline shares one
    /// parsed Geometry.
    /// </summary>
    private static readonly Dictionary<string, Geometry> _cache = new();

    // Haut.
    private const string IncisiveCentraleHaut =
        "M 36,88 C 33,60 37,30 47,11 C 49,7 54,7 56,11 C 66,30 70,60 67,88 C 75,104 80,132 79,148 C 78,156 74,161 68,161 L 35,161 C 29,161 25,156 24,148 C 23,132 28,104 36,88 Z";

    private const string IncisiveLateraleHaut =
        "M 39,90 C 36,64 40,36 48,18 C 50,14 54,14 56,18 C 64,36 68,64 65,90 C 71,106 74,132 73,146 C 72,154 68,158 63,158 L 41,158 C 36,158 32,154 31,146 C 30,132 33,106 39,90 Z";

    private const string CanineHaut =
        "M 34,88 C 30,56 35,22 46,6 C 48,2 53,2 55,6 C 67,22 71,56 67,88 C 77,110 76,136 60,160 C 56,165 53,168 50,170 C 47,168 44,165 40,160 C 24,136 23,110 34,88 Z";

    private const string PremolaireBiHaut =
        "M 20,88 C 16,62 18,32 24,16 C 26,9 33,9 35,17 C 40,40 44,64 47,80 C 49,84 51,84 53,80 C 56,64 60,40 65,17 C 67,9 74,9 76,16 C 82,32 84,62 80,88 C 86,108 86,134 80,148 C 78,153 74,157 70,158 C 66,159 62,156 58,150 C 55,146 51,145 50,148 C 49,145 45,146 42,150 C 38,156 34,159 30,158 C 26,157 22,153 20,148 C 14,134 14,108 20,88 Z";

    private const string PremolaireUniHaut =
        "M 30,90 C 26,62 30,32 44,12 C 46,8 52,8 54,12 C 68,32 72,62 68,90 C 75,110 75,136 69,149 C 67,154 63,157 59,158 C 55,159 51,156 50,150 C 49,156 45,159 41,158 C 37,157 33,154 31,149 C 25,136 23,110 30,90 Z";

    private const string MolaireHaut =
        "M 14,86 C 9,60 8,32 12,16 C 14,8 22,8 25,17 C 29,40 32,62 34,76 C 37,64 41,36 45,14 C 47,7 55,7 57,14 C 61,36 65,64 68,76 C 70,62 73,40 77,17 C 80,8 88,8 90,16 C 94,32 93,60 88,86 C 96,108 96,138 89,152 C 86,158 81,161 75,161 C 70,161 66,158 63,153 C 61,150 58,150 56,153 C 54,156 50,157 47,153 C 45,150 42,150 40,153 C 37,158 32,161 27,161 C 21,161 16,158 13,152 C 6,138 6,108 14,86 Z";

    // Bas — couronne plus étroite.
    private const string IncisiveCentraleBas =
        "M 41,13 C 41,10 43,9 46,9 L 54,9 C 57,9 59,10 59,13 C 62,32 64,56 63,77 C 67,103 63,135 53,155 C 51,159 48,159 46,155 C 36,135 33,103 37,77 C 36,56 38,32 41,13 Z";

    private const string IncisiveLateraleBas =
        "M 38,13 C 38,10 40,9 43,9 L 57,9 C 60,9 62,10 62,13 C 66,32 68,56 66,77 C 70,104 66,136 55,156 C 53,160 48,160 46,156 C 35,136 31,104 35,77 C 33,56 35,32 38,13 Z";

    private const string CanineBas =
        "M 50,3 C 53,5 57,10 60,16 C 64,32 68,58 66,80 C 73,106 69,140 55,160 C 53,164 47,164 45,160 C 31,140 27,106 34,80 C 32,58 36,32 40,16 C 43,10 47,5 50,3 Z";

    private const string PremolaireBas =
        "M 33,16 C 35,10 40,8 44,14 C 46,19 48,24 50,29 C 52,24 54,19 56,14 C 60,8 65,10 67,16 C 71,36 73,58 70,80 C 75,106 71,138 56,158 C 54,162 47,162 45,158 C 30,138 26,106 31,80 C 28,58 30,36 33,16 Z";

    private const string MolaireBas =
        "M 14,22 C 16,14 22,11 29,12 C 34,13 37,16 39,20 C 41,24 46,24 48,20 C 50,16 55,15 58,19 C 61,23 66,23 68,19 C 71,14 78,11 84,14 C 89,17 91,20 90,26 C 93,46 93,68 89,86 C 93,112 90,142 82,157 C 79,162 73,162 70,157 C 62,140 56,116 50,101 C 44,116 38,140 30,157 C 27,162 21,162 18,157 C 10,142 7,112 11,86 C 7,68 9,44 14,22 Z";

    // Les contours ci-dessus fixent l'aire du schéma : chacun est écrasé à 42 %.
    private const double Echelle = 0.42;

    /// <summary>Surface de mastication, vue du dessus, dans la même famille graphique.</summary>
    private const string OccIncisive =
        "M 21,33 C 21,28 25,25 31,25 L 69,25 C 75,25 79,28 79,33 C 79,50 75,67 69,73 L 31,73 C 25,67 21,50 21,33 Z";

    private const string SillonIncisive = "M 26,44 L 74,44";

    private const string OccCanine =
        "M 50,19 C 61,23 73,32 77,45 C 79,58 72,70 61,76 L 39,76 C 28,70 21,58 23,45 C 27,32 39,23 50,19 Z";

    private const string SillonCanine = "M 50,25 L 50,72";

    private const string OccPremolaire =
        "M 31,21 C 44,17 56,17 69,21 C 80,25 85,37 85,50 C 85,63 80,75 69,79 C 56,83 44,83 31,79 C 20,75 15,63 15,50 C 15,37 20,25 31,21 Z";

    private const string SillonPremolaire = "M 24,50 C 37,45 63,45 76,50";

    /// <summary>Molaire supérieure.</summary>
    private const string OccMolaireHaut =
        "M 27,19 C 45,14 63,14 79,20 C 89,24 91,37 90,50 C 89,65 85,77 73,81 C 55,86 36,85 24,80 C 13,75 10,63 11,50 C 12,35 17,23 27,19 Z";

    private const string SillonMolaireHaut =
        "M 50,19 L 50,52 M 15,47 L 50,52 M 50,52 L 84,74";

    /// <summary>Molaire inférieure.</summary>
    private const string OccMolaireBas =
        "M 25,19 C 43,14 61,14 77,19 C 87,23 90,36 90,50 C 90,64 87,77 77,81 C 61,86 43,86 25,81 C 14,77 11,64 11,50 C 11,36 14,23 25,19 Z";

    private const string SillonMolaireBas =
        "M 16,50 L 84,50 M 39,50 L 33,21 M 63,50 L 69,21 M 39,50 L 35,79 M 63,50 L 67,79";
    private static Geometry Analyser(string donnees)
    {
        // Geometries are frozen before they are cached, so every caller gets the same read-only
        // instance, and one instance can back many drawn teeth.
        if (_cache.TryGetValue(donnees, out var forme)) return forme;
        forme = Geometry.Parse(donnees);
        forme.Freeze();
        _cache[donnees] = forme;
        return forme;
    }

    public static Geometry Forme(int numero)
    {
        // The tens digit is the quadrant and the units digit is the rank. Only quadrants 1 and 2
        // pick upper outlines; any other quadrant falls to the lower ones. Ranks 6 to 8, and any
        // other unit such as 0 or 9, fall to a molar. Examples: 24 gives PremolaireBiHaut, and 35
        // gives PremolaireBas.
        string donnees = (numero / 10, numero % 10) switch
        {
            (1 or 2, 1) => IncisiveCentraleHaut,
            (1 or 2, 2) => IncisiveLateraleHaut,
            (1 or 2, 3) => CanineHaut,
            (1 or 2, 4) => PremolaireBiHaut,
            (1 or 2, 5) => PremolaireUniHaut,
            (1 or 2, _) => MolaireHaut,
            (_, 1) => IncisiveCentraleBas,
            (_, 2) => IncisiveLateraleBas,
            (_, 3) => CanineBas,
            (_, 4 or 5) => PremolaireBas,
            _ => MolaireBas
        };
        return Analyser(donnees);
    }

    public static Size Taille(int numero)
    {
        // Reproduit la boîte englobante du rendu d'origine (contour puis zoom de 42 %).
        var boite = Forme(numero).Bounds;
        // Bounds come from the unscaled path, so the 42 % scale is applied here to both sides. A
        // height of 100 gives 42.
        return new Size(boite.Width * Echelle, boite.Height * Echelle);
    }

    /// <summary>Les dents des quadrants 2 et 3 sont dessinées en miroir.</summary>
    public static double Miroir(int numero) => numero / 10 is 2 or 3 ? -1 : 1;

    /// <summary>Nom usuel, pour l'infobulle de la dent.</summary>
    public static string Nom(int numero) => (numero % 10) switch
    {
        1 => numero / 10 is 1 or 2 ? "Incisive centrale" : "Incisive centrale",
        2 => "Incisive latérale",
        3 => "Canine",
        4 => "1re prémolaire",
        5 => "2e prémolaire",
        6 => "1re molaire",
        7 => "2e molaire",
        _ => "Dent de sagesse"
    };

    /// <summary>Les dents forment un arc, comme sur une panoramique : les plus en arrière
    /// sont décalées un peu plus.</summary>
    public static Thickness CourbeArcade(int numero)
    {
        var rang = numero % 10;                 // 1 au milieu, 8 sur le côté
        double decalage = (rang - 1) * (rang - 1) * 0.62;   // 0 au milieu, environ 30 sur la sagesse
        // Upper teeth push their bottom margin and lower teeth their top margin, so both rows
        // curve away from the gap between them. Example: rank 4 gives 9 × 0.62 = 5.58.
        return numero / 10 is 1 or 2
            ? new Thickness(1, 0, 1, decalage)
            : new Thickness(1, decalage, 1, 0);
    }

    /// <summary>Les dents de sagesse sont plus petites.</summary>
    public static double Reduction(int numero) => numero % 10 == 8 ? 0.88 : 1;

    /// <summary>Surface de mastication, vue du dessus.</summary>
    public static Geometry FormeOcclusale(int numero)
    {
        // Ranks 6 to 8, and any unexpected rank, use the molar surface; only that shape differs
        // between upper and lower.
        var rang = numero % 10;
        string donnees = rang switch
        {
            1 or 2 => OccIncisive,
            3 => OccCanine,
            4 or 5 => OccPremolaire,
            _ => numero / 10 is 1 or 2 ? OccMolaireHaut : OccMolaireBas
        };
        return Analyser(donnees);
    }

    /// <summary>Les fissures de la surface de mastication, en un tracé séparé.</summary>
    public static Geometry SillonsOcclusaux(int numero)
    {
        // This uses the same rank mapping as FormeOcclusale, so a surface and its grooves always
        // match.
        var rang = numero % 10;
        string donnees = rang switch
        {
            1 or 2 => SillonIncisive,
            3 => SillonCanine,
            4 or 5 => SillonPremolaire,
            _ => numero / 10 is 1 or 2 ? SillonMolaireHaut : SillonMolaireBas
        };
        return Analyser(donnees);
    }

    /// <summary>Taille du dessin occlusal, en points de plan.</summary>
    public static double TailleOcclusale(int numero) => (numero % 10) switch
    {
        1 => numero / 10 is 1 or 2 ? 25 : 19,
        2 => numero / 10 is 1 or 2 ? 22 : 20,
        3 => 23,
        4 or 5 => 24,
        8 => 26,
        _ => 29
    };

    /// <summary>Surface de chaque plan occlusal sur la carte.</summary>
    public static Size PlanOcclusal => new(284, 158);

    /// <summary>Position et rotation de chaque dent sur le plan occlusal.</summary>
    public static (double X, double Y, double Rotation) PositionOcclusale(int numero)
    {
        bool haut = numero / 10 is 1 or 2;

        // Angle le long de l'arcade : proche de 0 au milieu, 82 degrés sur la dent de sagesse.
        double angle = ((numero % 10) - 0.5) / 7.5 * 82 * System.Math.PI / 180;
        // The centre is rayonX + bordX = 142, which is half of the 284-wide plane.
        double rayonX = 118, rayonY = 110, bordX = 24;
        // Quadrants 2 and 3 go to the right (+1) and 1 and 4 to the left, matching the mirroring
        // in Miroir.
        int cote = numero / 10 is 2 or 3 ? 1 : -1;
        // Rank 8 reaches about 142 ± 116.9, which is 25.1 or 258.9, so it stays inside the plane.
        double cx = rayonX + cote * rayonX * System.Math.Sin(angle) + bordX;
        double cy = rayonY * System.Math.Cos(angle);
        double rotation = angle * 180 / System.Math.PI;

        // Upper teeth sit at 24 + cy. Rank 1 lands near 133.5 and rank 8 near 39.3. They are
        // turned by 180 degrees. Lower teeth sit at 134 − cy, from about 24.5 to 118.7.
        return haut
            ? (cx, bordX + cy, 180 - cote * rotation)
            : (cx, 134 - cy, cote * rotation);
    }
}
