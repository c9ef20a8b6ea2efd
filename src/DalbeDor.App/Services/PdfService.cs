/*
 * Builds the cabinet's A5 PDF documents (quotes, patient records, prescriptions, certificates and
 * insurance care sheets) and writes them under the user's local application data folder. Each
 * public Generer method opens its own short-lived DbContext from the factory and loads what it
 * needs. It then describes the pages with QuestPDF and returns the full path of the written file.
 * Every page goes through MiseEnPage for size, margins, base font and the decorative background.
 * All but the prescription use EnTete for their header, and every page uses PiedDePage for its
 * footer. Cabinet identity comes from the settings service's current values, and the logo service,
 * when present, supplies both the header logo and the watermark.
 */
using System.IO;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DalbeDor.App.Services;

/// <summary>
/// Keeps no per-document state between calls; each Generer method queries the database afresh, so a
/// document reflects the data at the moment it is generated.
/// </summary>
public class PdfService
{
    /// <summary>
    /// A factory rather than one shared context: each Generer method creates its own context and
    /// disposes it with using at the end of the method.
    /// </summary>
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    /// <summary>
    /// Read through its Courant property each time a document is built, so cabinet name,
    /// practitioner, address and phone are not cached in this class.
    /// </summary>
    private readonly ParametresService _parametres;
    /// <summary>
    /// Optional and may be null; then headers have no logo column and the background draws vector
    /// tooth ribbons instead of an image watermark. The results of Octets and Filigrane are also
    /// null-checked, so a logo service without an image gives the same layout.
    /// </summary>
    private readonly LogoService _logo;

    public PdfService(IDbContextFactory<DalbeDorDbContext> factory, ParametresService parametres,
        LogoService logo = null)
    {
        _factory = factory;
        _parametres = parametres;
        _logo = logo;
        // QuestPDF's license is a process-wide setting that must be chosen before any document is
        // generated, so it is set here, ahead of every Generer call.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Returns LocalApplicationData/DalbeDor/sousDossier, creating the whole folder chain on first
    /// use; CreateDirectory does nothing when the folder already exists, so calling this before
    /// every save is harmless.
    /// </summary>
    private static string Dossier(string sousDossier)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalbeDor", sousDossier);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Shared page setup: A5 with 11 mm margins and dark-blue text at corps points, 9 by default
    /// and 10 for the prescription and the certificate. The decorative background is placed behind
    /// the content.
    /// </summary>
    private void MiseEnPage(PageDescriptor page, float corps = 9f)
    {
        page.Size(PageSizes.A5);
        page.Margin(11, Unit.Millimetre);
        page.DefaultTextStyle(t => t.FontSize(corps).FontColor("#1F2A44"));
        page.Background().Element(FondDecoratif);
    }

    // ---- Fond decoratif : filigrane dore + filets doubles ---------------------

    private void FondDecoratif(IContainer container)
    {
        // With no watermark image, the background is the SVG layer alone, and that layer then
        // includes the vector ribbons.
        var filigrane = _logo?.Filigrane();
        if (filigrane == null)
        {
            Traits(container, false);
            return;
        }

        // Layers stack in order: the SVG rules first, without ribbons since the image takes their
        // place, then the large watermark, then the small mark.
        container.Layers(couches =>
        {
            couches.PrimaryLayer().Element(c => Traits(c, true));
            // Width 205 plus a shift of 38 right and 30 down pushes the large watermark partly
            // past the bottom-right corner of the page.
            couches.Layer().AlignBottom().AlignRight().TranslateX(38).TranslateY(30).Width(205)
                .Image(filigrane).FitWidth();
            // A 24-point copy sits at the bottom centre, where the smallest vector ribbon goes
            // when there is no logo.
            couches.Layer().AlignBottom().AlignCenter().PaddingBottom(5).Width(24)
                .Image(filigrane).FitWidth();
        });
    }

    /// <summary>
    /// Filets dores dessines en SVG ; sans logo, des rubans dentaires vectoriels
    /// remplacent le filigrane image.
    /// </summary>
    private static void Traits(IContainer container, bool avecLogo)
    {
        // Empty with a logo. Otherwise three copies of the ribbon defined below are placed: a
        // large faint one low on the right, a medium one near the top right, and a tiny one at
        // (210,567), centred in the 194 to 226 gap between the two footer rules.
        string filigrane = avecLogo ? "" : @"
  <g transform='translate(368,505) scale(2.35) rotate(-9)'
     fill='none' stroke='#B4903F' stroke-opacity='0.15' stroke-width='0.42'>
    <use href='#ruban'/>
  </g>
  <g transform='translate(392,74) scale(1.15) rotate(12)'
     fill='none' stroke='#B4903F' stroke-opacity='0.11' stroke-width='0.6'>
    <use href='#ruban'/>
  </g>
  <g transform='translate(210,567) scale(0.115)' fill='none' stroke='#B4903F' stroke-opacity='0.34' stroke-width='3.2'>
    <use href='#ruban'/>
  </g>";

        // The viewBox 0 0 420 595 has the proportions of an A5 page in points, so coordinates here
        // read as positions on the page. The ribbon group is only defined in defs and is drawn
        // solely by the use elements added through filigrane.
        string svg = @"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 420 595'>
  <defs>
    <!-- Dent calligraphique : deux rubans ouverts qui ne se rejoignent pas en
         haut, comme le logo. Le plein et le delie sont obtenus par un contour
         ferme (fill), pas par une epaisseur de trait constante. -->
    <g id='ruban'>
      <!-- Ruban gauche : depart epais sous la couronne, affine jusqu'a la racine -->
      <path d='M2,-52 C-22,-58 -46,-44 -50,-20 C-54,4 -46,28 -38,48
               C-33,60 -27,72 -20,72 C-14,72 -12,62 -11,52
               C-13,58 -16,64 -20,64 C-25,64 -29,52 -33,40
               C-40,20 -45,2 -42,-16 C-39,-36 -21,-49 2,-45 Z'/>
      <!-- Ruban droit : miroir volontairement dissymetrique, comme dans le logo -->
      <path d='M8,-45 C31,-49 47,-36 50,-16 C53,2 48,20 41,40
               C37,52 33,64 28,64 C24,64 21,58 19,52
               C20,62 22,72 28,72 C35,72 41,60 46,48
               C54,28 62,4 58,-20 C54,-44 32,-58 8,-52 Z'/>
      <!-- Amorce de couronne : le trait qui ferme partiellement le haut -->
      <path d='M-14,-49 C-4,-54 6,-54 16,-50 C6,-46 -4,-46 -14,-45 Z'/>
    </g>
  </defs>

  <!-- Filet vertical le long de la marge gauche, ponctue de deux points -->
  <line x1='15' y1='120' x2='15' y2='468' stroke='#B4903F' stroke-opacity='0.15' stroke-width='0.55'/>
  <circle cx='15' cy='120' r='2.2' fill='none' stroke='#B4903F' stroke-opacity='0.22' stroke-width='0.55'/>
  <circle cx='15' cy='468' r='2.2' fill='none' stroke='#B4903F' stroke-opacity='0.22' stroke-width='0.55'/>

  <!-- Deux filets encadrant la signature du pied de page -->
  <g stroke='#B4903F' stroke-opacity='0.24'>
    <line x1='150' y1='567' x2='194' y2='567' stroke-width='0.5'/>
    <line x1='226' y1='567' x2='270' y2='567' stroke-width='0.5'/>
  </g>
" + filigrane + @"
</svg>";
        container.Svg(svg);
    }

    // ---- En-tete / pied personnalises (identite du cabinet) ---------------------

    private void EnTete(IContainer container, string titreDroite, string sousTitreDroite)
    {
        // One settings snapshot serves the whole header. NomCabinet is upper-cased with the
        // invariant culture so the result does not depend on the machine's current culture.
        var p = _parametres.Courant;
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                // Logo du cabinet a gauche, centre verticalement ; absent, le titre
                // occupe seul la place.
                var logo = _logo?.Octets();
                if (logo != null)
                {
                    row.ConstantItem(50).Height(44).AlignMiddle().AlignLeft().Image(logo).FitArea();
                }

                // Left padding only when a logo column precedes the text, so without a logo the
                // cabinet name starts right at the margin.
                row.RelativeItem().PaddingLeft(logo != null ? 12 : 0).Column(c =>
                {
                    c.Item().Text(p.NomCabinet.ToUpperInvariant()).FontSize(12.5f).Bold()
                        .LetterSpacing(0.09f).FontColor("#1F2A44");
                    c.Item().PaddingTop(3).Width(34).LineHorizontal(1.4f).LineColor("#B4903F");
                    c.Item().PaddingTop(3).Text("Cabinet dentaire").FontSize(7)
                        .LetterSpacing(0.16f).FontColor("#96825A");
                    // Practitioner, address and phone lines are each skipped when blank, so the
                    // block shrinks instead of leaving empty lines.
                    if (!string.IsNullOrWhiteSpace(p.Praticien))
                        c.Item().Text(p.Praticien).FontSize(8).FontColor("#627D98");
                    if (!string.IsNullOrWhiteSpace(p.Adresse))
                        c.Item().Text(p.Adresse).FontSize(7.5f).FontColor("#627D98");
                    if (!string.IsNullOrWhiteSpace(p.Telephone))
                        c.Item().Text("Tél : " + p.Telephone).FontSize(7.5f).FontColor("#627D98");
                });
                // Fixed 120-point column on the right for the document title and its subtitle,
                // both right-aligned; longer titles wrap inside this width.
                row.ConstantItem(120).Column(c =>
                {
                    c.Item().AlignRight().Text(titreDroite).FontSize(10.5f).Bold().LetterSpacing(0.05f);
                    c.Item().AlignRight().Text(sousTitreDroite).FontSize(8).FontColor("#627D98");
                });
            });
            // Gold rule spanning the full width under the logo, identity and title row.
            col.Item().PaddingTop(5).LineHorizontal(0.8f).LineColor("#B4903F");
        });
    }

    private void PiedDePage(IContainer container)
    {
        // The timestamp is taken when the page is rendered, not from any date stored with the
        // document.
        container.AlignCenter().Text(t =>
        {
            t.Span($"Généré par DalbeDor DZ — {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(7)
                .FontColor("#94A3B8");
        });
    }

    public string GenererDevis(int devisId)
    {
        // Prints a quote with its lines, totals, balance and payment history. Throws
        // InvalidOperationException when no quote has this id. The file name depends only on the
        // id, so regenerating the same quote replaces the earlier PDF.
        using var ctx = _factory.CreateDbContext();
        var d = ctx.Devis.Include(x => x.Patient).Include(x => x.Lignes).FirstOrDefault(x => x.Id == devisId)
                ?? throw new InvalidOperationException("Devis introuvable.");
        // Payments are looked up by DevisId and sorted by date for the history list printed
        // further down.
        var paies = ctx.Paiements.Where(p => p.DevisId == devisId).OrderBy(p => p.Date).ToList();
        var total = d.Total;
        // The balance is computed here from the payments. A 12 000 DA quote with payments of 5 000
        // and 2 000 gives paye 7 000 and reste 5 000; with no payments Sum is 0 and reste equals
        // the total.
        var paye = paies.Sum(p => p.Montant);
        var reste = total - paye;

        // The 0000 format pads the id to four digits, so id 7 gives Devis-D-0007.pdf; ids above
        // 9999 print in full.
        string chemin = Path.Combine(Dossier("Devis"), $"Devis-D-{d.Id:0000}.pdf");
        Document.Create(container =>
        {
            container.Page(page =>
            {
                MiseEnPage(page);
                page.Header().Element(c => EnTete(c, $"DEVIS N° D-{d.Id:0000}", $"Date : {d.DateCreation:dd/MM/yyyy}"));
                page.Content().PaddingVertical(14).Column(col =>
                {
                    // Patient may be null here; the label is then printed with nothing after it.
                    col.Item().Text("Patient : " + d.Patient?.NomComplet).Bold();
                    if (!string.IsNullOrWhiteSpace(d.Patient?.Telephone))
                        col.Item().Text("Téléphone : " + d.Patient.Telephone).FontColor("#627D98");

                    col.Item().PaddingTop(14).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(4); // Acte
                            c.RelativeColumn(1); // Qté
                            c.RelativeColumn(2); // PU
                            c.RelativeColumn(2); // Sous-total
                        });
                        table.Header(header =>
                        {
                            header.Cell().Background("#1F2A44").Padding(4).Text("Acte").FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).AlignCenter().Text("Qté")
                                .FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).AlignRight().Text("Prix unit.")
                                .FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).AlignRight().Text("Sous-total")
                                .FontColor("#FFFFFF").Bold();
                        });
                        // One row per line in the order the Lignes collection was loaded. Cells
                        // fill the table left to right, so each line must add exactly four cells
                        // to stay aligned with the four columns.
                        foreach (var l in d.Lignes)
                        {
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).Text(l.Libelle);
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).AlignCenter()
                                .Text(l.Quantite.ToString());
                            // N0 prints the amount with group separators and no decimals,
                            // following the current culture.
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).AlignRight()
                                .Text($"{l.PrixUnitaire:N0} DA");
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).AlignRight()
                                .Text($"{l.SousTotal:N0} DA");
                        }
                    });

                    col.Item().AlignRight().PaddingTop(10).Column(c =>
                    {
                        c.Item().Text($"Total : {total:N0} DA").FontSize(11.5f).Bold();
                        c.Item().Text($"Déjà payé : {paye:N0} DA").FontColor("#27AE60");
                        // A reste of zero or less, overpayment included, prints the settled mark
                        // instead of a zero or negative amount.
                        c.Item().Text(reste <= 0 ? "Soldé ✓" : $"Reste à payer : {reste:N0} DA")
                            .Bold().FontColor("#EB5757");
                    });
                    // The history heading and list appear only when at least one payment exists.
                    if (paies.Any())
                    {
                        col.Item().PaddingTop(10).Text("Historique des paiements").Bold();
                        foreach (var pay in paies)
                            col.Item().Text($"• {pay.Date:dd/MM/yyyy} — {pay.Montant:N0} DA ({pay.Moyen})")
                                .FontSize(8).FontColor("#486581");
                    }
                    // A ValiditeJours of zero or less is printed as 30 days; the end date beside
                    // it is DateExpiration as stored on the quote.
                    int validite = d.ValiditeJours <= 0 ? 30 : d.ValiditeJours;
                    col.Item().PaddingTop(14)
                        .Text($"Devis valable {validite} jours, soit jusqu'au {d.DateExpiration:dd/MM/yyyy}. " +
                              "Les actes hors nomenclature (implants, esthétique) ne sont pas remboursés par la CNAS.")
                        .FontSize(7).FontColor("#94A3B8");
                });
                page.Footer().Element(PiedDePage);
            });
        }).GeneratePdf(chemin);
        return chemin;
    }

    // ---- Fiche patient -------------------------------------------------------

    public string GenererFichePatient(int patientId)
    {
        // Prints the patient record: identity, counts, latest state per tooth and recent
        // appointments. Throws InvalidOperationException for an unknown id, and the fixed file
        // name per id means each regeneration overwrites the previous record.
        using var ctx = _factory.CreateDbContext();
        var p = ctx.Patients.FirstOrDefault(x => x.Id == patientId)
                ?? throw new InvalidOperationException("Patient introuvable.");
        // Only the 15 most recent appointments are listed, newest first, while nbRdv counts all of
        // them, so the printed count can exceed the list.
        var rdvs = ctx.RendezVous.Where(r => r.PatientId == patientId)
            .OrderByDescending(r => r.Debut).Take(15).ToList();
        var nbRdv = ctx.RendezVous.Count(r => r.PatientId == patientId);
        // La ligne la plus récente d'une dent fait foi (comme l'odontogramme de la fiche).
        var dents = ctx.EtatsDent.Where(e => e.PatientId == patientId).ToList()
            .GroupBy(e => e.Numero).Select(g => g.OrderByDescending(e => e.Id).First()).OrderBy(e => e.Numero).ToList();
        var nbDevis = ctx.Devis.Count(x => x.PatientId == patientId);

        // Same four-digit padding as the quote: patient 42 gives Fiche-0042.pdf.
        string chemin = Path.Combine(Dossier("Patients"), $"Fiche-{patientId:0000}.pdf");
        Document.Create(container =>
        {
            container.Page(page =>
            {
                MiseEnPage(page);
                // The subtitle is today's date, as the record has no date of its own.
                page.Header().Element(c => EnTete(c, "FICHE PATIENT",
                    DateTime.Now.ToString("dd/MM/yyyy")));
                page.Content().PaddingVertical(14).Column(col =>
                {
                    col.Item().Text(p.NomComplet).FontSize(11.5f).Bold();
                    if (!string.IsNullOrWhiteSpace(p.Telephone))
                        col.Item().Text("Téléphone : " + p.Telephone).FontColor("#627D98");
                    if (p.DateNaissance.HasValue)
                        col.Item().Text($"Naissance : {p.DateNaissance:dd/MM/yyyy}").FontColor("#627D98");
                    col.Item().Text($"{nbRdv} rendez-vous · {nbDevis} devis").FontColor("#627D98");
                    if (!string.IsNullOrWhiteSpace(p.Notes))
                        col.Item().PaddingTop(6).Text("Notes : " + p.Notes);

                    col.Item().PaddingTop(16).Text("Odontogramme").Bold();
                    // dents holds one entry per tooth number, grouped in memory after ToList. Rows
                    // Id 4 Carie and Id 9 Soin for tooth 16 leave only Id 9, printed as Dent 16 :
                    // Plombage. An empty list means no tooth state was ever saved for this
                    // patient.
                    if (dents.Any())
                        foreach (var e in dents)
                            col.Item().Text($"• Dent {e.Numero} : {EtatLabel(e.Etat)}").FontColor("#486581");
                    else
                        col.Item().Text("Aucune anomalie enregistrée (toutes les dents saines).")
                            .FontColor("#94A3B8");

                    col.Item().PaddingTop(16).Text("Historique des rendez-vous").Bold();
                    // Appointments print in the newest-first order of the query above.
                    if (rdvs.Any())
                        foreach (var r in rdvs)
                            col.Item().Text($"• {r.Debut:dd/MM/yyyy HH:mm} — {r.Motif}").FontColor("#486581");
                    else
                        col.Item().Text("Aucun rendez-vous.").FontColor("#94A3B8");
                });
                page.Footer().Element(PiedDePage);
            });
        }).GeneratePdf(chemin);
        return chemin;
    }

    // ---- Ordonnance ----------------------------------------------------------

    public string GenererOrdonnance(int ordonnanceId)
    {
        // Prints a prescription with its own header instead of EnTete. Throws
        // InvalidOperationException when the id is unknown; the file name is fixed per id, as for
        // the quote.
        using var ctx = _factory.CreateDbContext();
        var o = ctx.Ordonnances.Include(x => x.Patient).Include(x => x.Praticien).Include(x => x.Lignes)
                    .FirstOrDefault(x => x.Id == ordonnanceId)
                ?? throw new InvalidOperationException("Ordonnance introuvable.");
        string chemin = Path.Combine(Dossier("Ordonnances"), $"Ordonnance-{o.Id:0000}.pdf");

        var p = _parametres.Courant;
        // Age in whole years, only when a birth date is known: subtract the birth year, then take
        // one off if this year's birthday has not come yet. Born in June and printed in March 25
        // years later gives 25, then the birthday check lowers it to 24.
        int? age = null;
        if (o.Patient?.DateNaissance is { } dn)
        {
            age = DateTime.Today.Year - dn.Year;
            if (dn.Date > DateTime.Today.AddYears(-age.Value)) age--;
        }

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Body text at 10 points instead of the default 9.
                MiseEnPage(page, 10f);
                // Entete propre a l'ordonnance : praticien a gauche, titre et date a droite.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // Same logo handling as EnTete: the column and its 12-point gap exist only
                        // when the logo service returns an image.
                        var logo = _logo?.Octets();
                        if (logo != null)
                        {
                            row.ConstantItem(50).Height(42).AlignMiddle().AlignLeft().Image(logo).FitArea();
                        }
                        row.RelativeItem().PaddingLeft(logo != null ? 12 : 0).Column(c =>
                        {
                            // The prescription's own practitioner name, falling back to the
                            // settings practitioner when it has none or it is blank.
                            c.Item().Text(string.IsNullOrWhiteSpace(o.Praticien?.NomComplet)
                                    ? p.Praticien : o.Praticien.NomComplet).FontSize(12).Bold().LetterSpacing(0.06f);
                            c.Item().PaddingTop(2).Width(30).LineHorizontal(1.4f).LineColor("#B4903F");
                            c.Item().PaddingTop(2).Text("Chirurgien-dentiste").FontSize(7)
                                .LetterSpacing(0.16f).FontColor("#96825A");
                            c.Item().Text(p.NomCabinet).FontSize(7.5f).FontColor("#627D98");
                            if (!string.IsNullOrWhiteSpace(p.Adresse))
                                c.Item().Text(p.Adresse).FontSize(7.5f).FontColor("#627D98");
                            if (!string.IsNullOrWhiteSpace(p.Telephone))
                                c.Item().Text("Tél : " + p.Telephone).FontSize(7.5f).FontColor("#627D98");
                        });
                        // Title column is 112 points wide here, a little narrower than the 120
                        // used by EnTete.
                        row.ConstantItem(112).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text("ORDONNANCE").FontSize(11).Bold().FontColor("#B4903F");
                            c.Item().AlignRight().Text($"Le {o.Date:dd/MM/yyyy}").FontSize(8)
                                .FontColor("#627D98");
                        });
                    });
                    col.Item().PaddingTop(5).LineHorizontal(0.8f).LineColor("#B4903F");
                });
                page.Content().PaddingVertical(12).Column(col =>
                {
                    col.Item().Text(t =>
                    {
                        t.Span("Patient : ").FontColor("#627D98");
                        // A dash stands in for the name when the prescription has no patient
                        // loaded.
                        t.Span(o.Patient?.NomComplet ?? "—").Bold();
                        if (age.HasValue) t.Span($"   ({age} ans)").FontColor("#627D98");
                    });

                    // An empty item used only as 14 points of space before the medication list.
                    col.Item().PaddingTop(14);
                    // Numbering starts at 1 and follows the order of Lignes as loaded.
                    int i = 1;
                    foreach (var l in o.Lignes)
                    {
                        col.Item().PaddingBottom(9).Column(c =>
                        {
                            c.Item().Text($"{i}.  {l.Medicament}").FontSize(10.5f).Bold();
                            // Dosage and duration are each optional and, when present, are
                            // indented 13 points under the drug name.
                            if (!string.IsNullOrWhiteSpace(l.Posologie))
                                c.Item().PaddingLeft(13).Text(l.Posologie).FontSize(9).FontColor("#334E68");
                            if (!string.IsNullOrWhiteSpace(l.Duree))
                                c.Item().PaddingLeft(13).Text("Durée : " + l.Duree).FontSize(8.5f)
                                    .FontColor("#627D98");
                        });
                        i++;
                    }

                    // Right-aligned signature area with a blank line to sign on.
                    col.Item().PaddingTop(18).AlignRight().Column(c =>
                    {
                        c.Item().AlignRight().Text("Signature et cachet").FontSize(8.5f).FontColor("#627D98");
                        c.Item().AlignRight().PaddingTop(26).Text("____________________").FontColor("#94A3B8");
                    });
                });
                page.Footer().Element(PiedDePage);
            });
        }).GeneratePdf(chemin);
        return chemin;
    }

    // ---- Certificat medical / arret de travail -------------------------------

    public string GenererCertificat(int patientId, string type, int jours, string motif)
    {
        // Builds a sick-leave certificate when type is exactly "arret", matched case-sensitively;
        // any other value, null included, gives the plain medical certificate. Throws
        // InvalidOperationException when the patient does not exist.
        using var ctx = _factory.CreateDbContext();
        var pat = ctx.Patients.FirstOrDefault(x => x.Id == patientId)
                  ?? throw new InvalidOperationException("Patient introuvable.");
        var p = _parametres.Courant;
        // Signer name order: the settings practitioner if filled; else the full name of the active
        // practitioner with the lowest id; else the cabinet name. The Praticiens query runs only
        // when the settings name is blank.
        string praticien = !string.IsNullOrWhiteSpace(p.Praticien)
            ? p.Praticien
            : ctx.Praticiens.Where(x => x.Actif).OrderBy(x => x.Id).ToList()
                .FirstOrDefault()?.NomComplet ?? p.NomCabinet;

        // A still-blank result becomes a generic signer phrase, and any real name is trimmed of
        // surrounding spaces.
        praticien = string.IsNullOrWhiteSpace(praticien) ? "Le praticien soussigné" : praticien.Trim();
        bool arret = type == "arret";
        string titre = arret ? "CERTIFICAT D'ARRÊT DE TRAVAIL" : "CERTIFICAT MÉDICAL";
        // Names carry the date and time to the second, so each certificate gets its own file
        // instead of replacing an earlier one for the same patient.
        string nomFichier = arret
            ? $"Arret-{patientId:0000}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf"
            : $"Certificat-{patientId:0000}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf";
        string chemin = Path.Combine(Dossier("Certificats"), nomFichier);

        // The birth clause is empty when no date is known, so the sentence runs straight on to its
        // period.
        string ne = pat.DateNaissance.HasValue
            ? $", né(e) le {pat.DateNaissance:dd/MM/yyyy}" : "";
        // jours is printed exactly as given. motif is trimmed and, when blank, left out, with the
        // sentence still ending on a period; for the plain certificate a filled motif becomes a
        // Constatations sentence.
        string corps = arret
            ? $"Je soussigné(e), {praticien}, chirurgien-dentiste, certifie avoir examiné ce jour {pat.NomComplet}{ne}, " +
              $"et atteste que son état de santé nécessite un arrêt de travail de {jours} jour(s) " +
              $"à compter du {DateTime.Today:dd/MM/yyyy}" +
              (string.IsNullOrWhiteSpace(motif) ? "." : ", pour le motif suivant : " + motif.Trim() + ".")
            : $"Je soussigné(e), {praticien}, chirurgien-dentiste, certifie avoir examiné ce jour {pat.NomComplet}{ne}." +
              (string.IsNullOrWhiteSpace(motif) ? "" : " Constatations : " + motif.Trim() + ".") +
              " Certificat établi à la demande de l'intéressé(e) pour servir et valoir ce que de droit.";

        Document.Create(container =>
        {
            container.Page(page =>
            {
                MiseEnPage(page, 10f);
                // A non-breaking space after CERTIFICAT keeps that word on one line with the next
                // one in the narrow header column; the centred title in the body keeps the normal
                // spaces.
                page.Header().Element(c => EnTete(c, titre.Replace("CERTIFICAT ", "CERTIFICAT\u00A0"),
                    $"Le {DateTime.Today:dd/MM/yyyy}"));
                page.Content().PaddingVertical(16).Column(col =>
                {
                    col.Item().AlignCenter().Text(titre).FontSize(11.5f).Bold().FontColor("#B4903F");
                    col.Item().PaddingTop(18).Text(corps).FontSize(10).LineHeight(1.55f);
                    col.Item().AlignRight().PaddingTop(28).Column(c =>
                    {
                        // Dates on the certificate come from DateTime.Today at generation time,
                        // not from any stored record.
                        c.Item().AlignRight().Text($"Fait le {DateTime.Today:dd/MM/yyyy}")
                            .FontSize(8.5f).FontColor("#627D98");
                        c.Item().AlignRight().PaddingTop(4).Text("Signature et cachet").FontSize(8.5f)
                            .FontColor("#627D98");
                        c.Item().AlignRight().PaddingTop(28).Text("____________________").FontColor("#94A3B8");
                    });
                });
                page.Footer().Element(PiedDePage);
            });
        }).GeneratePdf(chemin);
        return chemin;
    }

    // ---- Feuille de soins assurance ------------------------------------------

    /// <summary>
    /// Feuille de soins : actes réalisés sur les 3 derniers mois + tarifs (honoraires),
    /// destinée à la CNAS/CASNOS.
    /// </summary>
    public string GenererFeuilleSoins(int patientId)
    {
        // Throws InvalidOperationException for an unknown patient; each call writes a new
        // time-stamped file, as the certificates do.
        using var ctx = _factory.CreateDbContext();
        var pat = ctx.Patients.FirstOrDefault(x => x.Id == patientId)
                  ?? throw new InvalidOperationException("Patient introuvable.");
        // Three months back from today's date at midnight, inclusive: soins dated that day or
        // later are kept, sorted by date.
        var depuis = DateTime.Today.AddMonths(-3);
        var soins = ctx.Soins.Where(s => s.PatientId == patientId && s.Date >= depuis)
            .OrderBy(s => s.Date).ToList();
        // Loads every act into a label-to-tariff map; labels must be distinct, since ToDictionary
        // throws on a repeated key.
        var tarifs = ctx.Actes.AsEnumerable().ToDictionary(a => a.Libelle, a => a.Tarif);
        var p = _parametres.Courant;

        string chemin = Path.Combine(Dossier("FeuillesSoins"),
            $"FeuilleSoins-{patientId:0000}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                MiseEnPage(page);
                page.Header().Element(c => EnTete(c, "FEUILLE DE SOINS", $"Le {DateTime.Today:dd/MM/yyyy}"));
                page.Content().PaddingVertical(16).Column(col =>
                {
                    col.Item().AlignCenter().Text("FEUILLE DE SOINS — CHIRURGIE DENTAIRE").FontSize(10.5f)
                        .Bold().FontColor("#B4903F");
                    col.Item().AlignCenter().Text("Régime de sécurité sociale : CNAS / CASNOS")
                        .FontSize(8).FontColor("#627D98");

                    col.Item().PaddingTop(10).Background("#F8F6F1").Padding(8).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Assuré(e) : ").FontColor("#627D98");
                            t.Span(pat.NomComplet).Bold();
                        });
                        if (pat.DateNaissance.HasValue)
                            c.Item().Text(t =>
                            {
                                t.Span("Né(e) le : ").FontColor("#627D98");
                                t.Span($"{pat.DateNaissance:dd/MM/yyyy}");
                            });
                        c.Item().Text(t =>
                        {
                            t.Span("N° d'immatriculation : ").FontColor("#627D98");
                            // A blank insured number prints an underline to be filled in by hand.
                            t.Span(string.IsNullOrWhiteSpace(pat.NumeroAssure)
                                ? "________________________" : pat.NumeroAssure).Bold();
                        });
                    });

                    col.Item().PaddingTop(14).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2); c.RelativeColumn(4); c.RelativeColumn(1); c.RelativeColumn(2);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Background("#1F2A44").Padding(4).Text("Date").FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).Text("Acte effectué").FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).AlignCenter().Text("Dent").FontColor("#FFFFFF").Bold();
                            header.Cell().Background("#1F2A44").Padding(4).AlignRight().Text("Honoraires")
                                .FontColor("#FFFFFF").Bold();
                        });
                        // Running total of the tariffs found, added up row by row as the table is
                        // built.
                        decimal total = 0;
                        foreach (var s in soins)
                        {
                            // Tariffs are matched by exact label. An unknown label counts as 0 and
                            // shows a dash, so soins at 1 500, 1 500 and one unknown label give a
                            // total of 3 000 DA.
                            var tarif = tarifs.TryGetValue(s.Libelle, out var v) ? v : 0;
                            total += tarif;
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).Text(s.Date.ToString("dd/MM/yyyy"));
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).Text(s.Libelle);
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).AlignCenter()
                                .Text(s.Dent?.ToString() ?? "—");
                            table.Cell().BorderBottom(1).BorderColor("#E4EAF0").Padding(4).AlignRight()
                                .Text(tarif > 0 ? $"{tarif:N0} DA" : "—");
                        }
                        // The total row is one cell spanning the first three columns plus the
                        // amount cell, which completes the four-column grid. It is added even with
                        // no soins, showing 0 DA.
                        table.Cell().ColumnSpan(3).Padding(6).AlignRight().Text("TOTAL DES HONORAIRES").Bold();
                        table.Cell().Padding(6).AlignRight().Text($"{total:N0} DA").Bold();
                    });
                    // The empty-period notice goes below the table, which still shows its header
                    // and zero total.
                    if (!soins.Any())
                        col.Item().PaddingTop(8).Text("Aucun soin enregistré sur les 3 derniers mois.")
                            .FontColor("#94A3B8");

                    // Two equal columns: the insured person's signature on the left, the
                    // practitioner's on the right.
                    col.Item().PaddingTop(18).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Signature de l'assuré(e)").FontSize(8).FontColor("#627D98");
                            c.Item().PaddingTop(24).Text("_______________").FontColor("#94A3B8").FontSize(8);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text("Signature et cachet du praticien").FontSize(8).FontColor("#627D98");
                            c.Item().PaddingTop(24).AlignRight().Text("_______________").FontColor("#94A3B8").FontSize(8);
                        });
                    });
                });
                page.Footer().Element(PiedDePage);
            });
        }).GeneratePdf(chemin);
        return chemin;
    }

    /// <summary>
    /// Soin prints as Plombage; any value not listed here, a healthy state included, prints Saine.
    /// </summary>
    private static string EtatLabel(Domain.Enums.EtatDentaire e) => e switch
    {
        Domain.Enums.EtatDentaire.Carie => "Carie",
        Domain.Enums.EtatDentaire.Soin => "Plombage",
        Domain.Enums.EtatDentaire.Couronne => "Couronne",
        Domain.Enums.EtatDentaire.Absente => "Absente",
        Domain.Enums.EtatDentaire.Implant => "Implant",
        _ => "Saine"
    };
}
