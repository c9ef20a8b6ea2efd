/*
 * Builds the whole PostgreSQL schema in one EF Core migration: Up creates every table and then its
 * indexes, and Down drops all tables again. Up creates the tables that reference nothing first and
 * the tables holding foreign keys after them, because a foreign key can only point at a table that
 * already exists. Indexes come last, once every table they sit on is in place. Down walks the
 * dependency order in reverse, dropping each referencing table before the table it points at, and
 * every stored row goes with it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalbeDor.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table gets an integer Id using Npgsql's serial strategy, so PostgreSQL fills
            // it from a sequence on insert and the highest value it can hold is 2147483647. Actes
            // is the first of twelve tables with no foreign keys, which can be created in any
            // order among themselves. Tarif is numeric with no precision or scale, so a value such
            // as 45.50 is stored exactly rather than rounded to a fixed number of decimals.
            migrationBuilder.CreateTable(
                name: "Actes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Libelle = table.Column<string>(type: "text", nullable: false),
                    Tarif = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // KitsActe and LignesDevis both point their ActeId foreign keys at this key,
                    // so Actes has to exist before either of them is created.
                    table.PrimaryKey("PK_Actes", x => x.Id);
                });

            // The xmin column is typed xid and flagged as a row version, which maps it to
            // PostgreSQL's xmin system column. The database changes that value on every update of
            // the row, and EF Core sends the value it read as a concurrency check, so an update
            // based on a stale read matches no row and raises a concurrency exception instead of
            // overwriting. QuantiteStock, SeuilAlerte and PrixAchat are unbounded numeric, so an
            // amount such as 0.25 is kept exactly.
            migrationBuilder.CreateTable(
                name: "Articles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Nom = table.Column<string>(type: "text", nullable: false),
                    Categorie = table.Column<string>(type: "text", nullable: true),
                    Unite = table.Column<string>(type: "text", nullable: false),
                    QuantiteStock = table.Column<decimal>(type: "numeric", nullable: false),
                    SeuilAlerte = table.Column<decimal>(type: "numeric", nullable: false),
                    PrixAchat = table.Column<decimal>(type: "numeric", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // KitsActe and MouvementsStock reference this key, which is why Articles sits
                    // in the first batch of tables.
                    table.PrimaryKey("PK_Articles", x => x.Id);
                });

            // Cabinet has no relation to any other table. NomCabinet, Adresse, Telephone,
            // Praticien and NomPc are required, while AdresseIp, Origine and LicenceSignee are
            // nullable and can be inserted as null. Praticien here is a text column, not a link to
            // the Praticiens table.
            migrationBuilder.CreateTable(
                name: "Cabinet",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    NomCabinet = table.Column<string>(type: "text", nullable: false),
                    Adresse = table.Column<string>(type: "text", nullable: false),
                    Telephone = table.Column<string>(type: "text", nullable: false),
                    Praticien = table.Column<string>(type: "text", nullable: false),
                    NomPc = table.Column<string>(type: "text", nullable: false),
                    AdresseIp = table.Column<string>(type: "text", nullable: true),
                    Origine = table.Column<string>(type: "text", nullable: true),
                    LicenceSignee = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key on Id is the only constraint on Cabinet, so nothing in the schema
                    // limits how many rows it holds.
                    table.PrimaryKey("PK_Cabinet", x => x.Id);
                });

            // IdPoste, NomPoste, NomDemandeur, RoleSouhaite, Statut and DateDemande are the only
            // required columns, and every other text column is nullable, so a row can be inserted
            // with all of those left null. RoleSouhaite and Statut are plain integers with no
            // check constraint, so the database accepts any int value for them.
            migrationBuilder.CreateTable(
                name: "DemandesAcces",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    IdPoste = table.Column<string>(type: "text", nullable: false),
                    NomPoste = table.Column<string>(type: "text", nullable: false),
                    NomDemandeur = table.Column<string>(type: "text", nullable: false),
                    AdresseReseau = table.Column<string>(type: "text", nullable: true),
                    RoleSouhaite = table.Column<int>(type: "integer", nullable: false),
                    ClePoste = table.Column<string>(type: "text", nullable: true),
                    Engagement = table.Column<string>(type: "text", nullable: true),
                    AleaServeur = table.Column<string>(type: "text", nullable: true),
                    CodeVerification = table.Column<string>(type: "text", nullable: true),
                    Statut = table.Column<int>(type: "integer", nullable: false),
                    DateDemande = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Identifiant = table.Column<string>(type: "text", nullable: true),
                    PinProvisoire = table.Column<string>(type: "text", nullable: true),
                    AccesChiffre = table.Column<string>(type: "text", nullable: true),
                    Motif = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // IdPoste is text with no foreign key and no index, so the database neither
                    // checks it against Postes.MachineId or any other column nor stops several
                    // rows from carrying the same value.
                    table.PrimaryKey("PK_DemandesAcces", x => x.Id);
                });

            // The patient is stored as NomPatient and Telephone text rather than a PatientId, so a
            // row can exist for someone who has no Patients row. DateSouhaitee is nullable, while
            // DateDemande and the Traitee flag are always set.
            migrationBuilder.CreateTable(
                name: "DemandesRdv",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    NomPatient = table.Column<string>(type: "text", nullable: false),
                    Telephone = table.Column<string>(type: "text", nullable: false),
                    Motif = table.Column<string>(type: "text", nullable: true),
                    DateSouhaitee = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DateDemande = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Traitee = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // With no foreign keys in either direction, deleting a Patients row never
                    // touches the rows in this table.
                    table.PrimaryKey("PK_DemandesRdv", x => x.Id);
                });

            // Cible and CibleId are plain integers. CibleId has no foreign key, so the database
            // doesn't check it against any table, and deleting the row it names leaves this
            // request in place. Approbateur, DateReponse and Reponse are nullable, which lets a
            // row be inserted with all three null.
            migrationBuilder.CreateTable(
                name: "DemandesSuppression",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Cible = table.Column<int>(type: "integer", nullable: false),
                    CibleId = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    Motif = table.Column<string>(type: "text", nullable: true),
                    Demandeur = table.Column<string>(type: "text", nullable: false),
                    DateDemande = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Statut = table.Column<int>(type: "integer", nullable: false),
                    Approbateur = table.Column<string>(type: "text", nullable: true),
                    DateReponse = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Reponse = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Demandeur and Approbateur are text, not foreign keys to Utilisateurs, so
                    // renaming or deleting a user leaves existing rows here unchanged.
                    table.PrimaryKey("PK_DemandesSuppression", x => x.Id);
                });

            // Utilisateur is stored as text rather than a foreign key, so log rows don't depend on
            // any Utilisateurs row and remain after it is deleted. Date is timestamp without time
            // zone: the value is stored as given with no offset, so reading it back yields no time
            // zone information.
            migrationBuilder.CreateTable(
                name: "JournalActions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Utilisateur = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    Details = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the only index on JournalActions, so queries filtering by Date or
                    // Utilisateur have no index to use.
                    table.PrimaryKey("PK_JournalActions", x => x.Id);
                });

            // ModelesRx has the same Medicament, Posologie and Duree columns as LignesOrdonnance
            // but no link to it or to any other table, so changing or removing a row here never
            // affects LignesOrdonnance rows.
            migrationBuilder.CreateTable(
                name: "ModelesRx",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Medicament = table.Column<string>(type: "text", nullable: false),
                    Posologie = table.Column<string>(type: "text", nullable: true),
                    Duree = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Only Medicament is required; Posologie and Duree may be null.
                    table.PrimaryKey("PK_ModelesRx", x => x.Id);
                });

            // Patients is the principal for eight tables created below: Devis, EtatsDent,
            // MesuresParo, TravauxLabo, Ordonnances, RendezVous, Soins and Paiements. Each holds a
            // non-null PatientId with cascade delete, so deleting one patient deletes all of those
            // rows, and LignesDevis and LignesOrdonnance go too through their own parents. The
            // four booleans are non-null, so every row has true or false for each. xmin gives the
            // same optimistic concurrency check as on Articles.
            migrationBuilder.CreateTable(
                name: "Patients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Nom = table.Column<string>(type: "text", nullable: false),
                    Prenom = table.Column<string>(type: "text", nullable: false),
                    Telephone = table.Column<string>(type: "text", nullable: true),
                    DateNaissance = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    NumeroAssure = table.Column<string>(type: "text", nullable: true),
                    Antecedents = table.Column<string>(type: "text", nullable: true),
                    Allergies = table.Column<string>(type: "text", nullable: true),
                    Diabete = table.Column<bool>(type: "boolean", nullable: false),
                    Cardiaque = table.Column<bool>(type: "boolean", nullable: false),
                    Anticoagulant = table.Column<bool>(type: "boolean", nullable: false),
                    Enceinte = table.Column<bool>(type: "boolean", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Every patient-linked table below references this key, which is why Patients
                    // is created in the first batch.
                    table.PrimaryKey("PK_Patients", x => x.Id);
                });

            // PremierTicks and DernierContactTicks are bigint, matching .NET long, so any 64-bit
            // value fits; PostgreSQL treats them as plain numbers, not timestamps. Retire is a
            // non-null flag, and DernierUtilisateur is text with no foreign key to Utilisateurs.
            migrationBuilder.CreateTable(
                name: "Postes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    MachineId = table.Column<string>(type: "text", nullable: false),
                    NomPc = table.Column<string>(type: "text", nullable: false),
                    Compte = table.Column<string>(type: "text", nullable: false),
                    PremierTicks = table.Column<long>(type: "bigint", nullable: false),
                    DernierContactTicks = table.Column<long>(type: "bigint", nullable: false),
                    Retire = table.Column<bool>(type: "boolean", nullable: false),
                    DernierUtilisateur = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // MachineId gets a unique index at the end of Up, so both Id and MachineId
                    // identify at most one row.
                    table.PrimaryKey("PK_Postes", x => x.Id);
                });

            // Ordonnances, Soins and RendezVous reference Praticiens. Only the RendezVous key
            // cascades; the Ordonnances and Soins keys are declared without an onDelete, which
            // gives NoAction, so the database rejects deleting a Praticiens row still named by an
            // Ordonnance or Soin. Actif is a non-null boolean.
            migrationBuilder.CreateTable(
                name: "Praticiens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Nom = table.Column<string>(type: "text", nullable: false),
                    Prenom = table.Column<string>(type: "text", nullable: false),
                    Specialite = table.Column<string>(type: "text", nullable: true),
                    CouleurHex = table.Column<string>(type: "text", nullable: false),
                    Actif = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // This key must exist before Ordonnances, RendezVous and Soins are created,
                    // since all three point at it.
                    table.PrimaryKey("PK_Praticiens", x => x.Id);
                });

            // Role is an integer with no check constraint, CodePinHash is required text, and
            // Permissions is nullable text. DoitChangerPin, Actif and DateCreation are always set.
            // Nom is made unique by an index at the end of Up.
            migrationBuilder.CreateTable(
                name: "Utilisateurs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Nom = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    CodePinHash = table.Column<string>(type: "text", nullable: false),
                    Permissions = table.Column<string>(type: "text", nullable: true),
                    Actif = table.Column<bool>(type: "boolean", nullable: false),
                    DoitChangerPin = table.Column<bool>(type: "boolean", nullable: false),
                    DateCreation = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // No table holds a foreign key to Utilisateurs; other tables that name a user
                    // store that name as text.
                    table.PrimaryKey("PK_Utilisateurs", x => x.Id);
                });

            // KitsActe links Actes to Articles, so it is created only after both exist. Quantite
            // is numeric, so a kit row can hold a fractional amount such as 0.5.
            migrationBuilder.CreateTable(
                name: "KitsActe",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    ActeId = table.Column<int>(type: "integer", nullable: false),
                    ArticleId = table.Column<int>(type: "integer", nullable: false),
                    Quantite = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only on Id; the rule that a pair of ActeId and ArticleId appears
                    // once comes from the unique index IX_KitsActe_ActeId_ArticleId created later.
                    table.PrimaryKey("PK_KitsActe", x => x.Id);
                    // Cascade: deleting an Actes row removes every kit row for it.
                    table.ForeignKey(
                        name: "FK_KitsActe_Actes_ActeId",
                        column: x => x.ActeId,
                        principalTable: "Actes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting an Articles row removes it from every kit it appears in.
                    table.ForeignKey(
                        name: "FK_KitsActe_Articles_ArticleId",
                        column: x => x.ArticleId,
                        principalTable: "Articles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Type is an integer with no check constraint. Nothing in the schema ties these rows
            // to Articles.QuantiteStock, so the database never recomputes one from the other.
            migrationBuilder.CreateTable(
                name: "MouvementsStock",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    ArticleId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Quantite = table.Column<decimal>(type: "numeric", nullable: false),
                    Note = table.Column<string>(type: "text", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // MouvementsStock has no index on Date; its only secondary index is on
                    // ArticleId.
                    table.PrimaryKey("PK_MouvementsStock", x => x.Id);
                    // Cascade: deleting an Articles row also deletes all of its stock movement
                    // rows.
                    table.ForeignKey(
                        name: "FK_MouvementsStock_Articles_ArticleId",
                        column: x => x.ArticleId,
                        principalTable: "Articles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Devis depends on Patients and must exist before LignesDevis and Paiements, which
            // both reference it. ValiditeJours is an integer and StockConsomme a non-null boolean.
            // xmin gives the same optimistic concurrency check as on Articles.
            migrationBuilder.CreateTable(
                name: "Devis",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    DateCreation = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Statut = table.Column<int>(type: "integer", nullable: false),
                    ValiditeJours = table.Column<int>(type: "integer", nullable: false),
                    StockConsomme = table.Column<bool>(type: "boolean", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // LignesDevis and Paiements point their DevisId keys here.
                    table.PrimaryKey("PK_Devis", x => x.Id);
                    // Cascade chain: deleting patient 5 removes its Devis rows, their LignesDevis
                    // go by the Devis cascade, and the patient's Paiements are removed by their
                    // own PatientId cascade.
                    table.ForeignKey(
                        name: "FK_Devis_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Numero and Etat are non-null integers with no range check. The only index is on
            // PatientId and it isn't unique, so the database accepts more than one row with the
            // same PatientId and Numero.
            migrationBuilder.CreateTable(
                name: "EtatsDent",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Numero = table.Column<int>(type: "integer", nullable: false),
                    Etat = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only on Id; Numero takes no part in it.
                    table.PrimaryKey("PK_EtatsDent", x => x.Id);
                    // Cascade: deleting a patient removes all of that patient's EtatsDent rows.
                    table.ForeignKey(
                        name: "FK_EtatsDent_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row holds a Dent number, six non-null integer columns P1 to P6, a Saignement
            // flag and a Date. None of these integers has a range check.
            migrationBuilder.CreateTable(
                name: "MesuresParo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Dent = table.Column<int>(type: "integer", nullable: false),
                    P1 = table.Column<int>(type: "integer", nullable: false),
                    P2 = table.Column<int>(type: "integer", nullable: false),
                    P3 = table.Column<int>(type: "integer", nullable: false),
                    P4 = table.Column<int>(type: "integer", nullable: false),
                    P5 = table.Column<int>(type: "integer", nullable: false),
                    P6 = table.Column<int>(type: "integer", nullable: false),
                    Saignement = table.Column<bool>(type: "boolean", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only on Id, so several rows may share the same PatientId and
                    // Dent, for example one per Date.
                    table.PrimaryKey("PK_MesuresParo", x => x.Id);
                    // Cascade: deleting a patient removes all of that patient's MesuresParo rows.
                    table.ForeignKey(
                        name: "FK_MesuresParo_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Cout is unbounded numeric, DateEnvoi is required, DateRetourPrevue is nullable, and
            // Statut is an integer with no check constraint.
            migrationBuilder.CreateTable(
                name: "TravauxLabo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Laboratoire = table.Column<string>(type: "text", nullable: false),
                    Nature = table.Column<string>(type: "text", nullable: false),
                    Cout = table.Column<decimal>(type: "numeric", nullable: false),
                    DateEnvoi = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    DateRetourPrevue = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Statut = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // TravauxLabo has no index on Laboratoire or Statut; its only secondary index
                    // is on PatientId.
                    table.PrimaryKey("PK_TravauxLabo", x => x.Id);
                    // Cascade: deleting a patient removes all of that patient's TravauxLabo rows.
                    table.ForeignKey(
                        name: "FK_TravauxLabo_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ordonnances is created after both Patients and Praticiens because it references
            // both. PraticienId is nullable, so a row can be saved with no Praticiens row
            // attached.
            migrationBuilder.CreateTable(
                name: "Ordonnances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    PraticienId = table.Column<int>(type: "integer", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // LignesOrdonnance points its OrdonnanceId key here, so this table must exist
                    // before it.
                    table.PrimaryKey("PK_Ordonnances", x => x.Id);
                    // Cascade: deleting a patient removes that patient's Ordonnances rows, and
                    // through them their LignesOrdonnance rows.
                    table.ForeignKey(
                        name: "FK_Ordonnances_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the action is NoAction: the database rejects
                    // deleting a Praticiens row while any Ordonnances row still points at it. A
                    // null PraticienId is never checked.
                    table.ForeignKey(
                        name: "FK_Ordonnances_Praticiens_PraticienId",
                        column: x => x.PraticienId,
                        principalTable: "Praticiens",
                        principalColumn: "Id");
                });

            // Unlike Ordonnances and Soins, PraticienId here is required. Debut and Fin are both
            // non-null, and no constraint compares them.
            migrationBuilder.CreateTable(
                name: "RendezVous",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    PraticienId = table.Column<int>(type: "integer", nullable: false),
                    Debut = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Fin = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Motif = table.Column<string>(type: "text", nullable: true),
                    Statut = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // RendezVous has no index on Debut or Fin; its secondary indexes cover
                    // PatientId and PraticienId only.
                    table.PrimaryKey("PK_RendezVous", x => x.Id);
                    // Cascade: deleting a patient removes all of that patient's RendezVous rows.
                    table.ForeignKey(
                        name: "FK_RendezVous_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a Praticiens row also removes all of its RendezVous rows,
                    // which differs from Ordonnances and Soins.
                    table.ForeignKey(
                        name: "FK_RendezVous_Praticiens_PraticienId",
                        column: x => x.PraticienId,
                        principalTable: "Praticiens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PraticienId and Dent are nullable, so a row can have neither; Libelle and Date are
            // required.
            migrationBuilder.CreateTable(
                name: "Soins",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    PraticienId = table.Column<int>(type: "integer", nullable: true),
                    Libelle = table.Column<string>(type: "text", nullable: false),
                    Dent = table.Column<int>(type: "integer", nullable: true),
                    Note = table.Column<string>(type: "text", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Soins has no index on Date; its secondary indexes are on PatientId and
                    // PraticienId.
                    table.PrimaryKey("PK_Soins", x => x.Id);
                    // Cascade: deleting a patient removes all of that patient's Soins rows.
                    table.ForeignKey(
                        name: "FK_Soins_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the action is NoAction: the database rejects
                    // deleting a Praticiens row that a Soins row still references.
                    table.ForeignKey(
                        name: "FK_Soins_Praticiens_PraticienId",
                        column: x => x.PraticienId,
                        principalTable: "Praticiens",
                        principalColumn: "Id");
                });

            // LignesDevis is created after both Devis and Actes. Each line keeps its own Libelle
            // and PrixUnitaire columns, and ActeId is nullable. Quantite is an integer here,
            // unlike the numeric quantities elsewhere. No line total is stored: a line with
            // Quantite 2 and PrixUnitaire 45.50 holds only those two values, not 91.00.
            migrationBuilder.CreateTable(
                name: "LignesDevis",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    DevisId = table.Column<int>(type: "integer", nullable: false),
                    ActeId = table.Column<int>(type: "integer", nullable: true),
                    Libelle = table.Column<string>(type: "text", nullable: false),
                    Quantite = table.Column<int>(type: "integer", nullable: false),
                    PrixUnitaire = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only on Id, so the same ActeId can appear on several lines of one
                    // Devis.
                    table.PrimaryKey("PK_LignesDevis", x => x.Id);
                    // SetNull: deleting an Actes row keeps every LignesDevis row that used it and
                    // sets ActeId to null, while Libelle and PrixUnitaire stay on the line.
                    table.ForeignKey(
                        name: "FK_LignesDevis_Actes_ActeId",
                        column: x => x.ActeId,
                        principalTable: "Actes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: deleting a Devis removes all of its lines.
                    table.ForeignKey(
                        name: "FK_LignesDevis_Devis_DevisId",
                        column: x => x.DevisId,
                        principalTable: "Devis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Paiements references both Devis and Patients, so it follows both. DevisId is
            // nullable, Montant is unbounded numeric, and Moyen is optional text.
            migrationBuilder.CreateTable(
                name: "Paiements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    DevisId = table.Column<int>(type: "integer", nullable: true),
                    Montant = table.Column<decimal>(type: "numeric", nullable: false),
                    Moyen = table.Column<string>(type: "text", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only on Id; several rows may point at the same Devis.
                    table.PrimaryKey("PK_Paiements", x => x.Id);
                    // SetNull: deleting a Devis keeps its Paiements rows and sets their DevisId to
                    // null, so the payment remains under its patient.
                    table.ForeignKey(
                        name: "FK_Paiements_Devis_DevisId",
                        column: x => x.DevisId,
                        principalTable: "Devis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: deleting a patient removes all of that patient's Paiements rows,
                    // whether or not they are tied to a Devis.
                    table.ForeignKey(
                        name: "FK_Paiements_Patients_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LignesOrdonnance is created last because it depends on Ordonnances, which was itself
            // created only after Patients and Praticiens.
            migrationBuilder.CreateTable(
                name: "LignesOrdonnance",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    OrdonnanceId = table.Column<int>(type: "integer", nullable: false),
                    Medicament = table.Column<string>(type: "text", nullable: false),
                    Posologie = table.Column<string>(type: "text", nullable: true),
                    Duree = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key is only on Id, so one Ordonnance can hold any number of lines.
                    table.PrimaryKey("PK_LignesOrdonnance", x => x.Id);
                    // Cascade: deleting an Ordonnance removes all of its lines.
                    table.ForeignKey(
                        name: "FK_LignesOrdonnance_Ordonnances_OrdonnanceId",
                        column: x => x.OrdonnanceId,
                        principalTable: "Ordonnances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL doesn't index foreign key columns on its own, so each foreign key column
            // gets an index here. This one serves lookups of a patient's Devis and the cascade
            // when a patient is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Devis_PatientId",
                table: "Devis",
                column: "PatientId");

            // Serves lookups of a patient's EtatsDent rows and the cascade on patient deletion; it
            // isn't unique.
            migrationBuilder.CreateIndex(
                name: "IX_EtatsDent_PatientId",
                table: "EtatsDent",
                column: "PatientId");

            // Unique on the pair: once acte 3 lists article 7, a second row with 3 and 7 fails
            // with a unique violation, while a row with 3 and 8 is accepted. Because ActeId leads
            // this index, it also serves lookups by ActeId alone, so KitsActe gets no separate
            // ActeId index.
            migrationBuilder.CreateIndex(
                name: "IX_KitsActe_ActeId_ArticleId",
                table: "KitsActe",
                columns: new[] { "ActeId", "ArticleId" },
                unique: true);

            // The composite index above leads with ActeId, so a filter on ArticleId alone can't
            // use it well; this index serves those lookups and the cascade when an article is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_KitsActe_ArticleId",
                table: "KitsActe",
                column: "ArticleId");

            // Lets the SetNull action find the lines of a deleted Actes row without scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LignesDevis_ActeId",
                table: "LignesDevis",
                column: "ActeId");

            // Serves loading a Devis's lines and the cascade when a Devis is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_LignesDevis_DevisId",
                table: "LignesDevis",
                column: "DevisId");

            // Serves loading an Ordonnance's lines and the cascade when an Ordonnance is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_LignesOrdonnance_OrdonnanceId",
                table: "LignesOrdonnance",
                column: "OrdonnanceId");

            // Serves lookups of a patient's MesuresParo rows and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_MesuresParo_PatientId",
                table: "MesuresParo",
                column: "PatientId");

            // Serves reading one article's movement history and the cascade when the article is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MouvementsStock_ArticleId",
                table: "MouvementsStock",
                column: "ArticleId");

            // Serves lookups of a patient's Ordonnances and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_Ordonnances_PatientId",
                table: "Ordonnances",
                column: "PatientId");

            // Lets the NoAction check on Praticiens deletion find referencing Ordonnances rows
            // quickly.
            migrationBuilder.CreateIndex(
                name: "IX_Ordonnances_PraticienId",
                table: "Ordonnances",
                column: "PraticienId");

            // Lets the SetNull action find the Paiements rows of a deleted Devis.
            migrationBuilder.CreateIndex(
                name: "IX_Paiements_DevisId",
                table: "Paiements",
                column: "DevisId");

            // Serves lookups of a patient's Paiements and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_Paiements_PatientId",
                table: "Paiements",
                column: "PatientId");

            // Unique: inserting a second Postes row with a MachineId already present fails with a
            // unique violation. The comparison is case-sensitive text equality.
            migrationBuilder.CreateIndex(
                name: "IX_Postes_MachineId",
                table: "Postes",
                column: "MachineId",
                unique: true);

            // Serves lookups of a patient's RendezVous and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_RendezVous_PatientId",
                table: "RendezVous",
                column: "PatientId");

            // Serves lookups of a Praticiens row's RendezVous and the cascade when it is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RendezVous_PraticienId",
                table: "RendezVous",
                column: "PraticienId");

            // Serves lookups of a patient's Soins and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_Soins_PatientId",
                table: "Soins",
                column: "PatientId");

            // Lets the NoAction check on Praticiens deletion find referencing Soins rows quickly.
            migrationBuilder.CreateIndex(
                name: "IX_Soins_PraticienId",
                table: "Soins",
                column: "PraticienId");

            // Serves lookups of a patient's TravauxLabo rows and the cascade on patient deletion.
            migrationBuilder.CreateIndex(
                name: "IX_TravauxLabo_PatientId",
                table: "TravauxLabo",
                column: "PatientId");

            // Unique on Nom with PostgreSQL's case-sensitive text comparison, so a second user
            // named ADMIN is rejected, but ADMIN and admin can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_Utilisateurs_Nom",
                table: "Utilisateurs",
                column: "Nom",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up by dropping every table, which deletes all stored rows. PostgreSQL
            // drops each table's indexes and constraints with it, so no index is dropped by name.
            // The eighteen tables that no foreign key points at go first, in alphabetical order,
            // and each of the six principal tables follows only after every table referencing it
            // is gone.
            migrationBuilder.DropTable(
                name: "Cabinet");

            // DemandesAcces, DemandesRdv and DemandesSuppression have no foreign keys either way,
            // so their place in this order is free.
            migrationBuilder.DropTable(
                name: "DemandesAcces");

            // No other table references DemandesRdv, so it can go in this first batch.
            migrationBuilder.DropTable(
                name: "DemandesRdv");

            // No other table references DemandesSuppression, and its CibleId is not a foreign key,
            // so dropping it here needs nothing else removed first.
            migrationBuilder.DropTable(
                name: "DemandesSuppression");

            // EtatsDent references Patients, so it must be gone before Patients is dropped at the
            // end.
            migrationBuilder.DropTable(
                name: "EtatsDent");

            // JournalActions has no foreign keys, so its position doesn't matter.
            migrationBuilder.DropTable(
                name: "JournalActions");

            // KitsActe references both Actes and Articles, so it has to be dropped before either
            // of them.
            migrationBuilder.DropTable(
                name: "KitsActe");

            // LignesDevis references Actes and Devis and must go before both.
            migrationBuilder.DropTable(
                name: "LignesDevis");

            // LignesOrdonnance has to go before Ordonnances, the table it references.
            migrationBuilder.DropTable(
                name: "LignesOrdonnance");

            // MesuresParo references Patients and goes before it.
            migrationBuilder.DropTable(
                name: "MesuresParo");

            // ModelesRx has no foreign keys, so its position doesn't matter.
            migrationBuilder.DropTable(
                name: "ModelesRx");

            // MouvementsStock references Articles and must be gone before Articles is dropped.
            migrationBuilder.DropTable(
                name: "MouvementsStock");

            // Paiements references both Devis and Patients, so it goes before either of them.
            migrationBuilder.DropTable(
                name: "Paiements");

            // Postes has no foreign keys; its unique MachineId index is removed along with the
            // table.
            migrationBuilder.DropTable(
                name: "Postes");

            // RendezVous references Patients and Praticiens and must go before both.
            migrationBuilder.DropTable(
                name: "RendezVous");

            // Soins references Patients and Praticiens and must go before both.
            migrationBuilder.DropTable(
                name: "Soins");

            // TravauxLabo references Patients and goes before it.
            migrationBuilder.DropTable(
                name: "TravauxLabo");

            // Utilisateurs has no foreign keys either way; its unique Nom index is removed along
            // with the table.
            migrationBuilder.DropTable(
                name: "Utilisateurs");

            // Actes can go now because KitsActe and LignesDevis, the only tables pointing at it,
            // are already dropped.
            migrationBuilder.DropTable(
                name: "Actes");

            // Ordonnances can go now that LignesOrdonnance is gone; it still references Patients
            // and Praticiens, so it is dropped before them.
            migrationBuilder.DropTable(
                name: "Ordonnances");

            // Articles can go now that KitsActe and MouvementsStock are dropped.
            migrationBuilder.DropTable(
                name: "Articles");

            // Devis can go now that LignesDevis and Paiements are dropped; it references Patients,
            // which is dropped last.
            migrationBuilder.DropTable(
                name: "Devis");

            // Praticiens can go once Ordonnances, RendezVous and Soins are all gone.
            migrationBuilder.DropTable(
                name: "Praticiens");

            // Patients is dropped last because every patient-linked table had to be removed before
            // it.
            migrationBuilder.DropTable(
                name: "Patients");
        }
    }
}
