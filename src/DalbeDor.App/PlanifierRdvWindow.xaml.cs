/*
 * Creates one planned appointment for a given patient. On load it defaults the date to tomorrow
 * and lists active practitioners. Enregistrer_Click then validates the date, time and
 * practitioner, saves a RendezVous with status Planifie, writes an audit entry and returns the
 * start through RendezVousPris. Past dates are accepted but flagged, both on screen and in the
 * text built by JournalRdv.Details.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;

namespace DalbeDor.App;

/// <summary>
/// Fiche d'un rendez-vous à planifier : date, heure, durée, praticien, motif.
/// Une date passée est signalée comme saisie rétroactive.
/// </summary>
public partial class PlanifierRdvWindow : Window
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly AuditService? _audit;
    private readonly int _patientId;

    /// <summary>Date et heure retenues si l'utilisateur a enregistré ; sinon null.</summary>
    public DateTime? RendezVousPris { get; private set; }

    public PlanifierRdvWindow(IDbContextFactory<DalbeDorDbContext> factory, int patientId, string nomPatient,
                              AuditService? audit = null)
    {
        InitializeComponent();
        _factory = factory;
        _patientId = patientId;
        // An audit service passed in takes precedence; otherwise one comes from the app's service
        // provider, and if neither exists logging is skipped.
        _audit = audit ?? App.Services?.GetService<AuditService>();

        TxtPatient.Text = nomPatient;
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        DateRdv.SelectedDate = DateTime.Today.AddDays(1);

        try
        {
            using var db = _factory.CreateDbContext();
            var praticiens = db.Praticiens.Where(p => p.Actif).OrderBy(p => p.Nom).ToList();
            CboPraticien.ItemsSource   = praticiens;
            CboPraticien.SelectedIndex = praticiens.Count > 0 ? 0 : -1;
        }
        catch (Exception ex) { TxtMessage.Text = "Impossible de charger les praticiens : " + ex.Message; }

        TxtHeure.Focus();
        TxtHeure.SelectAll();
    }

    private void Date_Change(object sender, SelectionChangedEventArgs e)
    {
        // Only the calendar day is compared, so today is not flagged even when the chosen hour has
        // already passed.
        var passee = DateRdv.SelectedDate is { } d && d.Date < DateTime.Today;
        CadreRetro.Visibility = passee ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (DateRdv.SelectedDate is not { } date) { TxtMessage.Text = "Choisissez une date."; return; }
        // TryParse also accepts day counts and negatives; "1.02:00" parses to 26 hours, so the
        // range check keeps only times within a single day.
        if (!TimeSpan.TryParse(TxtHeure.Text.Trim(), out var heure)
            || heure < TimeSpan.Zero || heure >= TimeSpan.FromDays(1))
        {
            TxtMessage.Text = "Heure invalide : utilisez le format HH:mm (ex. 14:30).";
            TxtHeure.Focus();
            return;
        }
        if (CboPraticien.SelectedItem is not Praticien praticien)
        {
            TxtMessage.Text = "Aucun praticien actif : ajoutez-en un dans Paramètres.";
            return;
        }

        // Duration is the combo position in 15-minute steps: index 0 gives 15 and index 3 gives
        // 60. With no selection the index is -1, giving 0, so Fin equals Debut.
        var duree = (CboDuree.SelectedIndex + 1) * 15;
        var debut = date.Date + heure;
        var motif = TxtMotif.Text.Trim();

        try
        {
            using var db = _factory.CreateDbContext();
            db.RendezVous.Add(new RendezVous
            {
                PatientId  = _patientId,
                PraticienId = praticien.Id,
                Debut      = debut,
                Fin        = debut.AddMinutes(duree),
                Motif      = string.IsNullOrWhiteSpace(motif) ? null : motif,
                Statut     = StatutRendezVous.Planifie,
            });
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            TxtMessage.Text = "Enregistrement impossible : " + ex.Message;
            return;
        }

        // The audit entry is written only after a successful save; a failed save returns earlier
        // and logs nothing.
        _audit?.Log("Rendez-vous planifié", JournalRdv.Details(debut, TxtPatient.Text, motif));

        RendezVousPris = debut;
        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/// <summary>Libellés du journal d'audit pour les rendez-vous planifiés à la main.</summary>
public static class JournalRdv
{
    /// <summary>
    /// « RDV du 24/08/2026 à 14:30 · patient · motif — saisi le dd/MM/yyyy à HH:mm »,
    /// suivi de « ⟲ saisie rétroactive » si la date est passée.
    /// </summary>
    public static string Details(DateTime debut, string patient, string? motif)
    {
        // For example, a start at 14:30 yields "RDV du <day> à 14:30 · <patient>", followed by the
        // trimmed motif if any, then the current time as the entry stamp.
        var texte = $"RDV du {debut:dd/MM/yyyy à HH:mm} · {patient}";
        if (!string.IsNullOrWhiteSpace(motif)) texte += " · " + motif.Trim();
        texte += $" — saisi le {DateTime.Now:dd/MM/yyyy à HH:mm}";
        // Uses the same rule as Date_Change: only an earlier day is marked retroactive, not an
        // earlier hour today.
        if (debut.Date < DateTime.Today) texte += "  ⟲ saisie rétroactive";
        return texte;
    }
}
