/*
 * Maps the cabinet's entities to tables and sets their links and indexes for whichever provider
 * the options carry. The configuration branches on Database.IsNpgsql(): on PostgreSQL, DateTime
 * columns are timestamp without time zone, ids are serial and Patient, Article and Devis get an
 * xmin concurrency token. Under SQLite those steps are skipped. Most entities hold bare foreign
 * key ints without navigations, so their relationships are declared here.
 */
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.Data;

/// <summary>
/// Base du cabinet : PostgreSQL sur le PC principal ; le même modèle lit aussi les anciennes
/// bases SQLite v1.4 lors de la reprise.
/// </summary>
public class DalbeDorDbContext : DbContext
{
    public DalbeDorDbContext(DbContextOptions<DalbeDorDbContext> options) : base(options) { }

    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<Praticien> Praticiens => Set<Praticien>();
    public DbSet<RendezVous> RendezVous => Set<RendezVous>();
    public DbSet<Devis> Devis => Set<Devis>();
    public DbSet<LigneDevis> LignesDevis => Set<LigneDevis>();
    public DbSet<Paiement> Paiements => Set<Paiement>();
    public DbSet<Acte> Actes => Set<Acte>();
    public DbSet<Article> Articles => Set<Article>();
    public DbSet<MouvementStock> MouvementsStock => Set<MouvementStock>();
    public DbSet<KitActe> KitsActe => Set<KitActe>();
    public DbSet<Ordonnance> Ordonnances => Set<Ordonnance>();
    public DbSet<LigneOrdonnance> LignesOrdonnance => Set<LigneOrdonnance>();
    public DbSet<ModeleRx> ModelesRx => Set<ModeleRx>();
    public DbSet<TravailLabo> TravauxLabo => Set<TravailLabo>();
    public DbSet<Soin> Soins => Set<Soin>();
    public DbSet<MesureParo> MesuresParo => Set<MesureParo>();
    public DbSet<EtatDent> EtatsDent => Set<EtatDent>();
    public DbSet<JournalAction> JournalActions => Set<JournalAction>();
    public DbSet<Utilisateur> Utilisateurs => Set<Utilisateur>();
    public DbSet<DemandeAcces> DemandesAcces => Set<DemandeAcces>();
    public DbSet<DemandeSuppression> DemandesSuppression => Set<DemandeSuppression>();
    public DbSet<DemandeRdv> DemandesRdv => Set<DemandeRdv>();
    public DbSet<Cabinet> Cabinet => Set<Cabinet>();
    public DbSet<PosteCabinet> Postes => Set<PosteCabinet>();

    /// <summary>
    /// Only PostgreSQL gets this column type; under SQLite, DateTime keeps the provider's default
    /// storage.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Heures locales du cabinet, sans fuseau.
        if (Database.IsNpgsql())
            configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Cabinet>().ToTable("Cabinet");
        modelBuilder.Entity<PosteCabinet>().ToTable("Postes");
        // Unique index: saving a second user with the same Nom fails at SaveChanges.
        modelBuilder.Entity<Utilisateur>().HasIndex(u => u.Nom).IsUnique();
        // At most one kit row for each act and article pair.
        modelBuilder.Entity<KitActe>().HasIndex(k => new { k.ActeId, k.ArticleId }).IsUnique();
        modelBuilder.Entity<PosteCabinet>().HasIndex(p => p.MachineId).IsUnique();
        // OrdonnanceId is a non-nullable int, so the link is required and EF deletes the lines
        // with their ordonnance by default. Devis lines below follow the same rule.
        modelBuilder.Entity<Ordonnance>().HasMany(o => o.Lignes).WithOne().HasForeignKey(l => l.OrdonnanceId);
        modelBuilder.Entity<Devis>().HasMany(d => d.Lignes).WithOne().HasForeignKey(l => l.DevisId);
        // Deleting a catalogue act keeps its quote lines and sets their ActeId to null; their
        // Libelle and PrixUnitaire stay.
        modelBuilder.Entity<LigneDevis>().HasOne<Acte>().WithMany().HasForeignKey(l => l.ActeId).OnDelete(DeleteBehavior.SetNull);
        // Deleting a quote keeps its payments with DevisId null. StatsViewModel then still counts
        // them in revenue, but no longer against any quote.
        modelBuilder.Entity<Paiement>().HasOne<Devis>().WithMany().HasForeignKey(p => p.DevisId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<MouvementStock>().HasOne<Article>().WithMany().HasForeignKey(m => m.ArticleId);
        // These three types have no Patient navigation, so the link is declared by type and by the
        // PatientId property name.
        foreach (var e in new[] { typeof(Soin), typeof(MesureParo), typeof(EtatDent) })
            modelBuilder.Entity(e).HasOne(typeof(Patient)).WithMany().HasForeignKey("PatientId");

        // xmin is a shadow uint property. As a row version, EF adds it to the UPDATE and DELETE
        // conditions, so a row that was changed meanwhile raises DbUpdateConcurrencyException.
        if (Database.IsNpgsql())
        {
            // Colonnes serial : la reprise v1.4 recale leurs séquences après import.
            modelBuilder.UseSerialColumns();
            // Jeton de concurrence : la colonne système xmin de PostgreSQL.
            foreach (var e in new[] { typeof(Patient), typeof(Article), typeof(Devis) })
                modelBuilder.Entity(e).Property<uint>("xmin").IsRowVersion();
        }
    }
}
