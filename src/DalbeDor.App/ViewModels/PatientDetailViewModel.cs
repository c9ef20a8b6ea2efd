using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using Microsoft.EntityFrameworkCore;
using Link = System.Windows.Documents.Hyperlink;

namespace DalbeDor.App.ViewModels;

/// <summary>Une poche parodontale relevée au sondage.</summary>
public class ParoItem
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    public string Dent { get; set; } = "";
    /// <summary>
    /// The six probing depths in the form "P1-P2-P3 / P4-P5-P6", for example "3-2-3 / 4-3-2".
    /// </summary>
    public string Sites { get; set; } = "";
    public string Saignement { get; set; } = "";
    /// <summary>
    /// The deepest of the six sites. For 3 2 3 4 3 2 it is 4.
    /// </summary>
    public int ProfMax { get; set; }
}

/// <summary>Une entrée du carnet des soins (traçabilité du patient).</summary>
public class SoinItem
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    public string Libelle { get; set; } = "";
    public string Dent { get; set; } = "";
    public string Praticien { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>Une consultation de l'historique du patient.</summary>
public class HistoItem
{
    public string Date { get; set; } = "";
    public string Motif { get; set; } = "";
    /// <summary>Le compte-rendu, ou ce qu'il reste à faire.</summary>
    public string Statut { get; set; } = "";
}

/// <summary>
/// Une dent sur l'odontogramme, avec sa vue de face et sa vue occlusale.
/// </summary>
public class ToothCell
{
    public int Numero { get; set; }
    public string EtatLabel { get; set; } = "Saine";
    /// <summary>
    /// This matches the colour the Saine state maps to, so a cell with no recorded state looks
    /// healthy.
    /// </summary>
    public string Couleur { get; set; } = "#ECF0F1";

    /// <summary>La face de l'arcade où la dent vit.</summary>
    public Thickness Arcade { get; set; }

    /// <summary>La vue de face.</summary>
    public Geometry Forme { get; set; } = Geometry.Empty;
    public double Miroir { get; set; } = 1;
    /// <summary>
    /// Upper teeth keep this Bottom default. Lower teeth are anchored to the top.
    /// </summary>
    public System.Windows.VerticalAlignment Ancrage { get; set; } = System.Windows.VerticalAlignment.Bottom;
    public double Largeur { get; set; } = 20;
    public double Hauteur { get; set; } = 58;
    public string Info { get; set; } = "";

    /// <summary>L'occlusale : le contour de l'émail.</summary>
    public Geometry FormeOcc { get; set; } = Geometry.Empty;

    /// <summary>Les sillons.</summary>
    public Geometry SillonsOcc { get; set; } = Geometry.Empty;

    /// <summary>Largeur, en unités du schéma, de la couronne représentée.</summary>
    public double OccTaille { get; set; } = 30;

    /// <summary>La dent est-elle absente ?</summary>
    public bool Absente { get; set; }

    /// <summary>Où son centre tombe dans le plan du schéma.</summary>
    public double OccX { get; set; }
    /// <summary>
    /// Cell sets OccX and OccY to the centre minus half of OccTaille, so together they give the
    /// top-left corner of the crown box.
    /// </summary>
    public double OccY { get; set; }

    /// <summary>Son orientation, en degrés.</summary>
    public double OccAngle { get; set; }
}
